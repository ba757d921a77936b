/*
 * Holds one contact record: the constructor copies each of its five arguments into the matching
 * property, and every property stays settable after construction.
 */
namespace Server
{
    class Contact
    {
        public Contact(int id, string name, string vname, string sname, string number)
        {
            ID = id;
            Name = name;
            Vname = vname;
            Sname = sname;
            Number = number;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public string Vname { get; set; }
        public string Sname { get; set; }
        public string Number { get; set; }
    }
}
