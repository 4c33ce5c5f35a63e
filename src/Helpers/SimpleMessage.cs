/*
 * Holds one text message, set in the constructor and readable only through the Message getter.
 */
namespace Core.Helpers
{
    public class SimpleMessage
    {
        #region Properties

        private string message;

        public string Message
        {
            get
            {
                return message;
            }
        }
        #endregion

        #region Methods

        public SimpleMessage(string message)
        {
            this.message = message;
        }

        #endregion
    }
}
