/*
 * Reads the concept, field and section tables from the core database under the shared lock,
 * returning every row except that fields are limited to one conceptid.
 */
using Microsoft.Maui.Graphics.Text;

namespace Core.Data
{
    public class LexiconDataAccess : CoreDataAccess
    {
        public static List<LexiconConcept> GetConcepts()
        {
            lock (locker)
            {
                return CoreConn.Query<LexiconConcept>("select * from cfconcept");
            }
        }

        public static List<LexiconField> GetFields(int conceptId) 
        {
            lock (locker)
            {
                return CoreConn.Query<LexiconField>("select * from cfvalues where conceptid = ?", conceptId);
            }
        }

        public static List<LexiconSection> GetSections()
        {
            lock (locker)
            {
                return CoreConn.Query<LexiconSection>("select * from cfsection");
            }
        }
    }
}
