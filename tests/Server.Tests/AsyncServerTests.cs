/*
 * Runs the server in-process and checks its replies over TCP on port 11000. The static constructor
 * starts the listener once, before any test runs. Each test registers its own fresh login, so
 * tests share the listener and database but no rows. A request is a code, then the JSON login and
 * password, then an optional JSON item, all joined by '#'. A reply is a code plus '#', or a code
 * followed by the user's contact and meet lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace Server.Tests
{
    public class AsyncServerTests
    {
        static AsyncServerTests()
        {
            // IsBackground lets the test process exit while StartListening is still blocked
            // accepting clients.
            new Thread(() => new AsyncServer().StartListening()) { IsBackground = true }.Start();
        }

        // Sends the parts of one message as a client does, a moment apart, and reads until the server closes.
        private static string Send(params string[] parts)
        {
            using TcpClient client = new TcpClient { NoDelay = true, ReceiveTimeout = 10000 };
            // Uses the first address the local host name resolves to, so the server must be
            // listening on that address.
            IPAddress address = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];
            // Retries while the listener thread may still be starting. Failures 0 to 49 are caught
            // and wait 100 ms each. On try 50 the filter is false and the SocketException fails
            // the test, so there are 51 attempts in about five seconds.
            for (int tries = 0; !client.Connected; tries++)
            {
                try { client.Connect(address, 11000); }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
            NetworkStream stream = client.GetStream();
            for (int i = 0; i < parts.Length; i++)
            {
                // The 200 ms gap makes the server likely to get each part in its own receive. This
                // tests that it rebuilds a message split across reads.
                if (i > 0) Thread.Sleep(200);
                stream.Write(Encoding.UTF8.GetBytes(parts[i]));
            }
            StringBuilder reply = new StringBuilder();
            byte[] buffer = new byte[1024];
            // Read returns 0 only when the server closes the connection, which marks the end of a
            // reply. The 10 s ReceiveTimeout makes a silent server throw instead of hanging the
            // test.
            for (int read; (read = stream.Read(buffer)) > 0;)
            {
                reply.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            return reply.ToString();
        }

        private static string Message(string code, string login, string pass, object item = null)
        {
            // Serialising the strings adds JSON quotes and escapes. For example, login user1 and
            // password pw give LI#"user1"#"pw".
            string message = code + "#" + JsonConvert.SerializeObject(login) + "#" + JsonConvert.SerializeObject(pass);
            return item == null ? message : message + "#" + JsonConvert.SerializeObject(item);
        }

        private static string Register()
        {
            // The "N" format gives 32 hex digits without dashes, so every call registers a login
            // no earlier test has used.
            string login = "user" + Guid.NewGuid().ToString("N");
            Assert.Equal("IL#", Send(Message("LI", login, "pw")));
            return login;
        }

        // Splits a reply such as "CC#[contacts]#[meets]" into its code and lists.
        private static (string Code, List<Contact> Contacts, List<Meet> Meets) Lists(string reply)
        {
            string[] parts = reply.Split('#');
            // This works only while no JSON field contains '#'. A reply with fewer than three
            // parts throws here.
            return (parts[0], JsonConvert.DeserializeObject<List<Contact>>(parts[1]), JsonConvert.DeserializeObject<List<Meet>>(parts[2]));
        }

        private static Contact AddContact(string login)
        {
            // The non-ASCII "Änn" checks that UTF-8 survives the trip to the database and back.
            var reply = Lists(Send(Message("CC", login, "pw", new Contact(0, "Änn", "A", "Smith", "123"))));
            Assert.Equal("CC", reply.Code);
            return Assert.Single(reply.Contacts);
        }

        private static Meet AddMeet(string login)
        {
            var reply = Lists(Send(Message("CM", login, "pw", new Meet(0, "Lunch", "Ann", "A", "2026-12-24"))));
            // Creating a meet is requested with CM but answered with MC.
            Assert.Equal("MC", reply.Code);
            return Assert.Single(reply.Meets);
        }

        [Fact]
        public void RegisterAnswersIL()
        {
            Register();
        }

        [Fact]
        public void LoginAnswersULWithTheUsersLists()
        {
            string login = Register();
            AddContact(login);
            AddMeet(login);
            var reply = Lists(Send(Message("LU", login, "pw")));
            Assert.Equal("UL", reply.Code);
            Assert.Equal("Smith", Assert.Single(reply.Contacts).Sname);
            Assert.Equal("Lunch", Assert.Single(reply.Meets).Title);
            // Each database connection is closed once the server has answered.
            Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget?.EndsWith("Organizer.db") == true);
        }

        [Fact]
        public void CreateContactAnswersCCWithIt()
        {
            Contact contact = AddContact(Register());
            Assert.Equal(("Änn", "A", "Smith", "123"), (contact.Name, contact.Vname, contact.Sname, contact.Number));
        }

        [Fact]
        public void CreateMeetAnswersMCWithIt()
        {
            Meet meet = AddMeet(Register());
            Assert.Equal(("Lunch", "Ann", "A", "2026-12-24"), (meet.Title, meet.Name, meet.Vname, meet.Date));
        }

        [Fact]
        public void ChangeContactAnswersCUWithTheChange()
        {
            string login = Register();
            Contact contact = AddContact(login);
            contact.Number = "456";
            var reply = Lists(Send(Message("UC", login, "pw", contact)));
            Assert.Equal("CU", reply.Code);
            Assert.Equal("456", Assert.Single(reply.Contacts).Number);
        }

        [Fact]
        public void ChangeMeetAnswersMUWithTheChange()
        {
            string login = Register();
            Meet meet = AddMeet(login);
            meet.Title = "Dinner";
            meet.Date = "2026-12-31";
            var reply = Lists(Send(Message("UM", login, "pw", meet)));
            Assert.Equal("MU", reply.Code);
            Meet changed = Assert.Single(reply.Meets);
            Assert.Equal(("Dinner", "2026-12-31"), (changed.Title, changed.Date));
        }

        [Fact]
        public void DeleteContactAnswersCDWithoutIt()
        {
            string login = Register();
            Contact contact = AddContact(login);
            var reply = Lists(Send(Message("DC", login, "pw", contact)));
            Assert.Equal("CD", reply.Code);
            Assert.Empty(reply.Contacts);
        }

        [Fact]
        public void DeleteMeetAnswersMDWithoutIt()
        {
            string login = Register();
            Meet meet = AddMeet(login);
            var reply = Lists(Send(Message("DM", login, "pw", meet)));
            Assert.Equal("MD", reply.Code);
            Assert.Empty(reply.Meets);
        }

        [Fact]
        public void RefusedMessagesAnswerUENUOrXX()
        {
            string login = Register();
            Contact contact = AddContact(login);
            Meet meet = AddMeet(login);
            // Registering an existing login answers UE, and a wrong password answers NU. A message
            // without a password field answers XX.
            Assert.Equal("UE#", Send(Message("LI", login, "other")));
            Assert.Equal("NU#", Send(Message("LU", login, "wrong")));
            Assert.Equal("XX#", Send("LU#" + JsonConvert.SerializeObject(login)));
            Assert.Equal("NU#", Send(Message("UC", login, "wrong", contact)));
            // The second user owns no contacts, so deleting another user's contact is refused with
            // XX.
            Assert.Equal("XX#", Send(Message("DC", Register(), "pw", contact)));
            Send(Message("DM", login, "pw", meet));
            // The first delete succeeds, so deleting the same meet again finds nothing and answers
            // XX.
            Assert.Equal("XX#", Send(Message("DM", login, "pw", meet)));
        }

        [Fact]
        public void MessageInPiecesIsAnsweredAfterADroppedClient()
        {
            string login = Register();
            TcpClient dropped = new TcpClient();
            dropped.Connect(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0], 11000);
            // Close(0) shuts the socket with no linger time and sends no request. This checks that
            // an abrupt disconnect does not stop the listener from serving the next client.
            dropped.Client.Close(0);
            string message = Message("LU", login, "pw");
            // The message is sent as its first character and then the rest. A newly registered
            // user gets two empty lists.
            Assert.Equal("UL#[]#[]", Send(message.Substring(0, 1), message.Substring(1)));
        }
    }
}
