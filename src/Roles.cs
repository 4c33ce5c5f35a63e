using SQLite;

namespace Core
{
    /// <summary>
    /// A role row of zen_core. The rows come from the roles table or, joined per user, from
    /// improveduserrole (UserDataAccess.GetAllUserRoles); UserRoleManager matches rolecode.
    /// </summary>
    [Table("roles")]
    public class Roles
    {
        [PrimaryKey]
        public int roleid { get; set; }

        public string rolecode { get; set; }
    }
}
