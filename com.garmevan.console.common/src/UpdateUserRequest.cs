/*
 * Holds a partial user update. A null string or null flag means leave unchanged, because
 * UpdateUser sends only the fields that are set; UserName goes out as the userName field.
 */
namespace com.garmevan.console.common
{
    public class UpdateUserRequest
    {
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }
        public bool? IsAdmin { get; set; }
        public bool? IsReadOnly { get; set; }
        public bool? IsStorageAdmin { get; set; }
        public bool? IsDisabled { get; set; }
        public bool? IsLocked { get; set; }
        public string AdminGroup { get; set; }
        public string[] Brands { get; set; }
    }
}
