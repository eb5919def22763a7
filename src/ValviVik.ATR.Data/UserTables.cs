using System.ComponentModel.DataAnnotations;
using Csla.WORMapper;

namespace ValviVik.ATR.Data
{
    /// <summary>A row of a user-defined lookup table, as the download merge fills it.</summary>
    public interface IUserData
    {
        string Id { get; set; }
        string Name { get; set; }
        string UserLocalID { get; set; }
        string UserSiteID { get; set; }
    }

    /// <summary>The local copy of a user-defined lookup table (local tables USER1..USER6).</summary>
    public abstract class UserTable<T> : WORMapperBusinessBase<T>, IUserData, IPrimaryDescription where T : UserTable<T>
    {
        [Key]
        public string Id { get; set; }
        public string Name { get; set; }
        public string UserLocalID { get; set; }
        public string UserSiteID { get; set; }

        public string PrimaryDescription
        {
            get { return Name; }
        }
    }

    public class User1 : UserTable<User1>
    {
    }

    public class User2 : UserTable<User2>
    {
    }

    public class User3 : UserTable<User3>
    {
    }

    public class User4 : UserTable<User4>
    {
    }

    public class User5 : UserTable<User5>
    {
    }

    public class User6 : UserTable<User6>
    {
    }
}
