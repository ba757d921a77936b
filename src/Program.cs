/*
 * Runs a TCP server that handles one request per connection: it reads a '#'-separated command,
 * runs it against the database named in the connection strings, and writes a single text reply
 * before closing the socket. StartListening loops on BeginAccept and is gated by the static
 * allDone event, so only one accept is pending at a time. AcceptCallback starts a receive, and
 * ReadCallback dispatches on the first field to the data methods. Each data method opens its own
 * connection, looks up the user by login and password, then reads or changes that user's rows.
 * After a successful change the reply also carries the user's full lists from SelectIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace Server
{
    /// <summary>
    /// Holds the accept loop, the socket callbacks and the database operations. Callbacks for
    /// different clients can run at the same time. They share no instance fields, because each
    /// connection carries its own StateObject. The only shared state is the static allDone event,
    /// which is reset before each accept and set when one completes.
    /// </summary>
    class AsyncServer
    {
        // Thread signal.  
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        /// <summary>
        /// Needs no setup, since all per-connection data lives in StateObject instances created in
        /// AcceptCallback.
        /// </summary>
        public AsyncServer()
        {

        }

        /// <summary>
        /// Binds to port 11000 on the host's first resolved address and runs the accept loop on the
        /// calling thread. The loop has no exit of its own, so the method returns only after an
        /// exception is printed and a key is read.
        /// </summary>
        public void StartListening()
        {
            // Establish the local endpoint for the socket.  
            IPAddress ipAddress =
                Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];
            // AddressList[0] is whichever address the resolver lists first, IPv4 or IPv6. The
            // socket takes its address family from it, so clients must reach the server over that
            // same family and address.
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, 11000);

            // Create a TCP/IP socket.  
            Socket listener = new Socket(ipAddress.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the local endpoint and listen for incoming connections.  
            try
            {
                // Bind throws if the endpoint cannot be claimed, for example when the port is
                // already in use. The catch below prints that exception and skips the loop.
                listener.Bind(localEndPoint);
                // 100 is the backlog handed to the OS for connections that have arrived but are
                // not yet accepted.
                listener.Listen(100);

                // One iteration per accepted client. Resetting before BeginAccept and waiting
                // afterwards keeps exactly one accept outstanding. Without the reset, the Set from
                // the previous client would let WaitOne return at once and post accepts without
                // limit.
                while (true)
                {
                    // Set the event to nonsignaled state.  
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.  
                    Console.WriteLine("Waiting for a connection...");
                    // The listener is passed as the state object so that AcceptCallback can call
                    // EndAccept on it.
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.  
                    allDone.WaitOne();
                }

            }
            catch (Exception e)
            {
                // Any exception from bind, listen or the accept loop ends the loop here. It is
                // printed, and the method falls through to the prompt below.
                Console.WriteLine(e.ToString());
            }

            Console.WriteLine("\nPress ENTER to continue...");
            // Blocks until input arrives, so the printed error stays visible before control
            // returns to Main.
            Console.Read();
        }

        /// <summary>
        /// Runs when a connection arrives. Setting allDone first releases the loop in
        /// StartListening to post the next accept while this client is still being handled.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.  
            allDone.Set();

            // Get the socket that handles the client request.  
            Socket listener = (Socket)ar.AsyncState;
            // EndAccept yields a new socket for this one client, and the listener stays open for
            // further accepts.
            Socket handler = listener.EndAccept(ar);

            // Create the state object.  
            StateObject state = new StateObject();
            // Each connection gets its own StateObject. Its buffer and string builder collect this
            // client's request across any number of receives.
            state.workSocket = handler;
            // Receives up to StateObject.BufferSize bytes. The same state object comes back to
            // ReadCallback through AsyncState.
            handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
            new AsyncCallback(ReadCallback), state);
        }

        /// <summary>
        /// Handles one completed receive: it appends the bytes to the request text, splits that
        /// text into fields and dispatches on the first field. A known command leads to exactly one
        /// Send, and the send's callback closes the socket. An unknown prefix posts another receive
        /// with the same state, so the text keeps growing until a command can be recognised.
        /// </summary>
        public void ReadCallback(IAsyncResult ar)
        {
            string[] fields;
            // Holds the reply. A data method's status code is either sent as is or, on success,
            // extended with the user's lists.
            string AnswerServer;

            // Retrieve the state object and the handler socket  
            // from the asynchronous state object.  
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket.   
            int bytesRead;
            try
            {
                // A receive failure, such as the client resetting the connection, closes this
                // socket and ends handling for it. No reply is sent.
                bytesRead = handler.EndReceive(ar);
            }
            catch (SocketException e)
            {
                Console.WriteLine(e);
                handler.Close();
                return;
            }

            // Zero bytes means the client has shut down its sending side. The else branch then
            // closes the socket without replying.
            if (bytesRead > 0)
            {
                // There  might be more data, so store the data received so far.  
                state.sb.Append(Encoding.UTF8.GetString(
                    state.buffer, 0, bytesRead));

                // The split yields at most four fields, so any '#' inside the fourth field stays
                // in it. Example: CC#"u1"#"p1"#{...} gives CC, "u1", "p1" and the JSON object.
                // Fields 1 and 2 are JSON string literals and field 3 is a JSON object, each
                // deserialized separately below.
                fields = state.sb.ToString().Split('#', 4);
                // Matching is exact and case-sensitive on the whole first field. Text that has no
                // '#' yet becomes fields[0] in full and goes to default. If the text already
                // matches a command but lacks later fields, indexing throws and that case's catch
                // replies XX#.
                switch (fields[0])
                {
                    // The reply is NU# when the credentials match no user. Otherwise it is UL#
                    // followed by the contacts JSON, '#', and the meets JSON.
                    case ("LU"):
                        {
                            try
                            {
                                // SelectIn returns NU# for unknown credentials; any other value is
                                // the lists text.
                                AnswerServer = SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                if (AnswerServer != "NU#")
                                {
                                    // Builds the reply from UL# and a fresh SelectIn result for
                                    // the same credentials. The earlier result serves only for the
                                    // NU# test.
                                    AnswerServer = "UL#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                // Printed for every LU request that does not throw, whatever the
                                // reply was.
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - logined");
                            }
                            catch (Exception e)
                            {
                                // Any failure here is printed and answered with XX#, and Send
                                // still closes the socket afterwards. Failures include bad JSON, a
                                // missing field and a database error.
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Registration. The reply is InsertUser's code alone, UE#, IL# or XX#, and no
                    // lists follow.
                    case ("LI"):
                        {
                            try
                            {
                                AnswerServer = InsertUser(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - created");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Adds a contact for the authenticated user. On CC# the reply becomes CC# plus
                    // that user's lists, for example CC#[...]#[...]. NU# or XX# from InsertContact
                    // are sent unchanged.
                    case ("CC"):
                        {
                            try
                            {
                                // fields[3] must deserialize to a Contact. A JSON null yields no
                                // object, so reading its properties in InsertContact throws and
                                // this case replies XX#.
                                AnswerServer = InsertContact(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]), JsonConvert.DeserializeObject<Contact>(fields[3]));
                                // The success code already ends in '#', so appending SelectIn's
                                // text gives exactly three '#'-separated parts.
                                if (AnswerServer.Equals("CC#"))
                                {
                                    AnswerServer = "CC#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - created Contact");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Adds a meet. MC# from InsertMeet becomes MC# plus the lists, and other codes
                    // pass through unchanged.
                    case ("CM"):
                        {
                            try
                            {
                                AnswerServer = InsertMeet(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]), JsonConvert.DeserializeObject<Meet>(fields[3]));
                                if (AnswerServer.Equals("MC#"))
                                {
                                    AnswerServer = "MC#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - created Meet");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Changes an existing contact. The Contact's ID selects the row, and CU#
                    // becomes CU# plus the lists after a successful update.
                    case ("UC"):
                        {
                            try
                            {
                                AnswerServer = UpdateContact(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]), JsonConvert.DeserializeObject<Contact>(fields[3]));
                                if (AnswerServer.Equals("CU#"))
                                {
                                    AnswerServer = "CU#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - changed Contact");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Changes an existing meet, chosen by the Meet's ID. MU# is extended with the
                    // lists, and other codes are sent as returned.
                    case ("UM"):
                        {
                            try
                            {
                                AnswerServer = UpdateMeet(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]), JsonConvert.DeserializeObject<Meet>(fields[3]));
                                if (AnswerServer.Equals("MU#"))
                                {
                                    AnswerServer = "MU#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - changed Meet");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Removes a contact by its ID. CD# is extended with the remaining lists, so
                    // the client receives its state after the deletion.
                    case ("DC"):
                        {
                            try
                            {
                                AnswerServer = DeleteContact(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]), JsonConvert.DeserializeObject<Contact>(fields[3]));
                                if (AnswerServer.Equals("CD#"))
                                {
                                    AnswerServer = "CD#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - deleted Contact");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    // Removes a meet by its ID. MD# is extended with the lists as they are after
                    // the deletion.
                    case ("DM"):
                        {
                            try
                            {
                                AnswerServer = DeleteMeet(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]), JsonConvert.DeserializeObject<Meet>(fields[3]));
                                if (AnswerServer.Equals("MD#"))
                                {
                                    AnswerServer = "MD#" + SelectIn(JsonConvert.DeserializeObject<string>(fields[1]), JsonConvert.DeserializeObject<string>(fields[2]));
                                }
                                Send(handler, AnswerServer);
                                Console.WriteLine("User: " + JsonConvert.DeserializeObject<string>(fields[1]) + " - deleted Meet");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Send(handler, "XX#");
                            }
                            break;
                        }
                    default:
                        // Unrecognised first field. The accumulated text is kept and another
                        // receive is posted, so a command split across packets is matched once
                        // more bytes arrive. A client that never sends a known code keeps the
                        // connection open until it disconnects.
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReadCallback), state);
                        break;
                }
            }
            else
            {
                handler.Close();
            }
        }

        /// <summary>
        /// Encodes the reply as UTF-8 and starts an asynchronous send. The socket is passed as the
        /// callback state so that SendCallback can finish the send and close it. Every command path
        /// calls this exactly once.
        /// </summary>
        private void Send(Socket handler, String data)
        {
            // Convert the string data to byte data using UTF-8 encoding.  
            byte[] byteData = Encoding.UTF8.GetBytes(data);

            // Begin sending the data to the remote device.  
            handler.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(SendCallback), handler);
        }

        /// <summary>
        /// Completes the send, then shuts down both directions and closes the socket. This is what
        /// limits each connection to one request and one reply. Errors here are only printed.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = handler.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to client.", bytesSent);

                // Shutting down before Close ends the connection in an orderly way after the
                // written data.
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Authenticates by an exact match on both login and password. It then returns the user's
        /// contacts and meets as two JSON arrays joined by '#', or NU# when no user row matches.
        /// Empty lists serialize as [], so a matched user always gets both parts, for example
        /// []#[].
        /// </summary>
        private String SelectIn(string login, string pass)
        {
            List<Contact> contacts = new List<Contact>();
            List<Meet> meets = new List<Meet>();
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            // Pooling=False means each call opens a new physical connection. The using declaration
            // closes it when the method returns, including the early NU# return.
            conn.Open();
            int idUser = 0;
            // Login and password travel as parameters, so their text is never spliced into the
            // SQL.
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                // A null deserialized value becomes an empty string, so the parameter always has a
                // value to compare.
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Column 0 is taken as the user id. If several rows match, the last one
                        // read wins.
                        idUser = reader.GetInt32(0);
                    }
                    reader.Close();
                }
                else
                {
                    reader.Close();
                    return "NU#";
                }
            }
            // Only rows whose ID_User equals the authenticated id are returned, so a user never
            // sees another user's contacts.
            using (SqlCommand command = new SqlCommand("SELECT * FROM Contact WHERE Contact.ID_User = @idUser", conn))
            {
                command.Parameters.AddWithValue("@idUser", idUser);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        // Columns are read by position. Column 0 is the id, column 1 is skipped,
                        // and columns 2 to 5 go to the Contact constructor in that order. A NULL
                        // in any of them makes GetString throw, and ReadCallback turns that into
                        // XX#.
                        string name = reader.GetString(2);
                        string vname = reader.GetString(3);
                        string sname = reader.GetString(4);
                        string number = reader.GetString(5);
                        contacts.Add(new Contact(id, name, vname, sname, number));
                    }
                    reader.Close();
                }
                reader.Close();
            }
            using (SqlCommand command = new SqlCommand("SELECT * FROM Meet WHERE Meet.ID_User = @idUser", conn))
            {
                command.Parameters.AddWithValue("@idUser", idUser);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        string title = reader.GetString(2);
                        string name = reader.GetString(3);
                        string vname = reader.GetString(4);
                        // The date column is read as a DateTime and formatted as a four-digit
                        // year, month and day separated by dashes, so the client never receives a
                        // time part.
                        string date = reader.GetDateTime(5).ToString("yyyy-MM-dd");
                        meets.Add(new Meet(id, title, name, vname, date));
                    }
                    reader.Close();
                }
                reader.Close();
            }
            // Both lists are serialized even when empty. That keeps the reply shape fixed at
            // contacts, '#', meets for every matched user.
            return JsonConvert.SerializeObject(contacts) + "#" + JsonConvert.SerializeObject(meets);
        }

        /// <summary>
        /// Rejects an existing login with UE#. Otherwise it inserts the login and password and
        /// returns IL# if a row was added, or XX# if none was. The password is not checked here,
        /// because this creates the account.
        /// </summary>
        private String InsertUser(string login, string pass)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();

            // Matches on login only, so a login already taken cannot be registered a second time,
            // whatever password is sent.
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Close();
                    return "UE#";
                }
                reader.Close();
            }

            string insert = "INSERT INTO Users (Login, Pass) VALUES (@login, @pass)";
            using (SqlCommand command = new SqlCommand(insert, conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                // ExecuteNonQuery returns the number of rows affected, which is 1 for this
                // single-row insert.
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "IL#";
                }
                else
                {
                    return "XX#";
                }
            }
        }

        /// <summary>
        /// Verifies the credentials, then inserts the contact under that user's id. Returns NU# for
        /// unknown credentials, CC# when a row was inserted and XX# otherwise. The Contact's ID is
        /// not sent to the database.
        /// </summary>
        private String InsertContact(string login, string pass, Contact contact)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();
            int idUser = 0;
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        idUser = reader.GetInt32(0);
                    }
                    reader.Close();
                }
                else
                {
                    return "NU#";
                }
                reader.Close();
            }

            // ID_User comes from the credential lookup, never from the request, so a client can
            // only add rows under its own account.
            string insert = "INSERT INTO Contact (ID_User, Name, Vname, Sname, Number) VALUES (@idUser, @name, @vname, @sname, @number)";
            using (SqlCommand command = new SqlCommand(insert, conn))
            {
                command.Parameters.AddWithValue("@idUser", idUser);
                command.Parameters.AddWithValue("@name", contact.Name ?? string.Empty);
                command.Parameters.AddWithValue("@vname", contact.Vname ?? string.Empty);
                command.Parameters.AddWithValue("@sname", contact.Sname ?? string.Empty);
                command.Parameters.AddWithValue("@number", contact.Number ?? string.Empty);
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "CC#";
                }
                else
                {
                    return "XX#";
                }
            }
        }
        /// <summary>
        /// Same flow as InsertContact for a meet: credential lookup, then a single insert. Returns
        /// NU#, MC# or XX#.
        /// </summary>
        private String InsertMeet(string login, string pass, Meet meet)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();
            int idUser = 0;
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        idUser = reader.GetInt32(0);
                    }
                    reader.Close();
                }
                else
                {
                    return "NU#";
                }
                reader.Close();
            }

            string insert = "INSERT INTO Meet (ID_User, Title, Name, Vname, Date) VALUES (@idUser, @title, @name, @vname, @date)";
            using (SqlCommand command = new SqlCommand(insert, conn))
            {
                command.Parameters.AddWithValue("@idUser", idUser);
                command.Parameters.AddWithValue("@title", meet.Title ?? string.Empty);
                command.Parameters.AddWithValue("@name", meet.Name ?? string.Empty);
                command.Parameters.AddWithValue("@vname", meet.Vname ?? string.Empty);
                // Date is passed as the request's string, so the column type decides how that text
                // is read. Text the database cannot convert makes ExecuteNonQuery throw, which
                // ReadCallback answers with XX#.
                command.Parameters.AddWithValue("@date", meet.Date ?? string.Empty);
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "MC#";
                }
                else
                {
                    return "XX#";
                }
            }
        }
        /// <summary>
        /// Overwrites the contact whose ID matches and that belongs to the authenticated user.
        /// Returns CU# when a row changed, XX# when the ID is absent or owned by someone else, and
        /// NU# for bad credentials.
        /// </summary>
        private String UpdateContact(string login, string pass, Contact contact)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();
            int idUser = 0;
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        idUser = reader.GetInt32(0);
                    }
                    reader.Close();
                }
                else
                {
                    return "NU#";
                }
                reader.Close();
            }

            // The WHERE clause already requires ID_User to equal @idUser, so setting it again
            // leaves ownership unchanged. All four text fields are replaced, and a null field is
            // stored as empty text.
            string update = "UPDATE Contact SET ID_User = @idUser, Name = @name, Vname = @vname, Sname = @sname, Number = @number WHERE ID = @id AND ID_User = @idUser";
            using (SqlCommand command = new SqlCommand(update, conn))
            {
                command.Parameters.AddWithValue("@idUser", idUser);
                command.Parameters.AddWithValue("@name", contact.Name ?? string.Empty);
                command.Parameters.AddWithValue("@vname", contact.Vname ?? string.Empty);
                command.Parameters.AddWithValue("@sname", contact.Sname ?? string.Empty);
                command.Parameters.AddWithValue("@number", contact.Number ?? string.Empty);
                command.Parameters.AddWithValue("@id", contact.ID);
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "CU#";
                }
                else
                {
                    return "XX#";
                }
            }
        }
        /// <summary>
        /// Same flow as UpdateContact for a meet. The Meet's ID picks the row, and only the
        /// authenticated user's rows can match.
        /// </summary>
        private String UpdateMeet(string login, string pass, Meet meet)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();
            int idUser = 0;
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        idUser = reader.GetInt32(0);
                    }
                }
                else
                {
                    return "NU#";
                }
                reader.Close();
            }

            // Ownership is fixed by the WHERE clause, as in the contact update. Title, names and
            // date are all replaced by the request's values.
            string update = "UPDATE Meet SET ID_User = @idUser, Title = @title, Name = @name, Vname = @vname, Date = @date WHERE ID = @id AND ID_User = @idUser";
            using (SqlCommand command = new SqlCommand(update, conn))
            {
                command.Parameters.AddWithValue("@idUser", idUser);
                command.Parameters.AddWithValue("@title", meet.Title ?? string.Empty);
                command.Parameters.AddWithValue("@name", meet.Name ?? string.Empty);
                command.Parameters.AddWithValue("@vname", meet.Vname ?? string.Empty);
                command.Parameters.AddWithValue("@date", meet.Date ?? string.Empty);
                command.Parameters.AddWithValue("@id", meet.ID);
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "MU#";
                }
                else
                {
                    return "XX#";
                }
            }
        }
        /// <summary>
        /// Deletes by contact ID, limited to the authenticated user's rows. Only contact.ID is read
        /// from the Contact, and zero rows deleted gives XX#.
        /// </summary>
        private String DeleteContact(string login, string pass, Contact contact)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();
            int idUser = 0;
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        idUser = reader.GetInt32(0);
                    }
                }
                else
                {
                    return "NU#";
                }
                reader.Close();
            }

            string delete = "DELETE FROM Contact WHERE ID = @id AND ID_User = @idUser";
            using (SqlCommand command = new SqlCommand(delete, conn))
            {
                command.Parameters.AddWithValue("@id", contact.ID);
                command.Parameters.AddWithValue("@idUser", idUser);
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "CD#";
                }
                else
                {
                    return "XX#";
                }
            }
        }
        /// <summary>
        /// Deletes by meet ID within the authenticated user's rows. Only meet.ID is used, and an ID
        /// the user does not own deletes nothing and returns XX#.
        /// </summary>
        private String DeleteMeet(string login, string pass, Meet meet)
        {
            using SqlConnection conn = new SqlConnection(@"Data Source=(localdb)\MSSQLLocalDB;
                Initial Catalog=Organizer;Integrated Security=True;Pooling=False");
            conn.Open();
            int idUser = 0;
            using (SqlCommand command = new SqlCommand("SELECT * FROM Users WHERE Users.Login = @login AND Users.Pass = @pass", conn))
            {
                command.Parameters.AddWithValue("@login", login ?? string.Empty);
                command.Parameters.AddWithValue("@pass", pass ?? string.Empty);
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        idUser = reader.GetInt32(0);
                    }
                }
                else
                {
                    return "NU#";
                }
                reader.Close();
            }

            string delete = "DELETE FROM Meet WHERE ID = @id AND ID_User = @idUser";
            using (SqlCommand command = new SqlCommand(delete, conn))
            {
                command.Parameters.AddWithValue("@id", meet.ID);
                command.Parameters.AddWithValue("@idUser", idUser);
                int number = command.ExecuteNonQuery();
                if (number > 0)
                {
                    return "MD#";
                }
                else
                {
                    return "XX#";
                }
            }
        }
    }

    /// <summary>
    /// Console entry point that starts the server on request.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Starts the server only if the first key pressed is Enter. Any other key skips to the
        /// final ReadKey, so the program exits after one more key.
        /// </summary>
        static void Main(string[] args)
        {
            AsyncServer server = new AsyncServer();
            Console.WriteLine("ENTER to START");
            if (Console.ReadKey().Key == ConsoleKey.Enter)
            {
                // Blocks for the life of the server. It returns only after StartListening has
                // caught an exception and read input.
                server.StartListening();
            }
            Console.ReadKey();
        }
    }
}
