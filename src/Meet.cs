/*
 * Holds one meeting record: the constructor copies the id, title, name, vname and date into
 * properties, keeping the date as an unparsed string.
 */
namespace Server
{
    class Meet
    {
        public Meet(int id, string title, string name, string vname, string date)
        {
            ID = id;
            Title = title;
            Name = name;
            Vname = vname;
            Date = date;
        }

        public int ID { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public string Vname { get; set; }
        public string Date { get; set; }
    }
}
