using System.ComponentModel;

namespace Exodus.Controls.ExtensionMethods
{
    public static class PropertyChangedExtensions
    {
        /// <summary>
        /// Raises the event for the property; does nothing when no one listens.
        /// </summary>
        public static void Raise(this PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            if (handler != null)
            {
                handler(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
