/*
 * Reads users and their roles from the core database under the shared lock. User lookups return
 * null when nothing matches. Role loading prefers the improveduserrole table and falls back to a
 * join over users, userrole and roles when that query throws.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace Core.Data
{
    public class UserDataAccess : CoreDataAccess
    {
        public static User GetUser(int userId)
        {
            lock (locker)
            {
                try
                {
                    // Get throws for a missing key; the empty catch turns that and any other error
                    // into null.
                    return CoreConn.Get<User>(userId);
                }
                catch (Exception)
                {
                }

                return null;
            }
        }

        public static User GetUserByLoginCredentials(string username, string password)
        {
            lock (locker)
            {
                // Both values must equal the stored columns exactly; no match yields null.
                return CoreConn.Query<User>("select * from users where userloginname = ? and userpassword = ?", username, password).FirstOrDefault();
            }
        }

        public static List<Roles> GetAllUserRoles(int userid)
        {
            List<Roles> allRoles = new List<Roles>();
            lock (locker) {
                try 
                {
                    // Rows are ordered by lft, then rgt. Any exception here switches to the
                    // three-table join, which sets no order.
                    allRoles = CoreConn.Query<Roles>("select ur.* from improveduserrole ur where ur.userid = ? order by ur.lft, ur.rgt", userid);
                }
                catch (Exception) 
                {
                    allRoles = CoreConn.Query<Roles>("select roles.* from users inner join userrole on userrole.userid = users.userid inner join roles on roles.roleid = userrole.roleid where users.userid = ?", userid);
                }
                
            }

            return allRoles;
        }

    }
}
