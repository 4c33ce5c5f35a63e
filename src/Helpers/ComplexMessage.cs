/*
 * Holds a text message and a value of type T, both set once in the constructor and exposed only
 * through getters, so a receiver cannot change either.
 */
namespace Core.Helpers
{
    public class ComplexMessage<T>
    {
        #region Properties

        private string message;

        private T data;

        public string Message
        {
            get
            {
                return message;
            }
        }

        public T Data
        {
            get
            {
                return data;
            }
        }

        #endregion

        #region Methods

        public ComplexMessage(string message, T data)
        {
            this.message = message;
            this.data = data;
        }

        #endregion
    }
}
