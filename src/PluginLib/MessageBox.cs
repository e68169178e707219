/*
 * Opens a modal MsgBoxWindow over the given owner and maps its nullable dialog result to a
 * MessageBoxResult: Yes or No in yes/no mode, otherwise OK whatever was clicked.
 */
using System.Windows;

namespace PluginLib
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string message, string caption, MessageBoxButton btns, MessageBoxImage icon, Window owner, bool useOffset)
        {
            MsgBoxWindow msgBox = new MsgBoxWindow(message, caption, btns, icon);
            msgBox.Owner = owner;
            msgBox.UseOffset = useOffset;

            bool? result = msgBox.ShowDialog();

            if (msgBox.YesNoMode)
                return (result == true) ? MessageBoxResult.Yes : MessageBoxResult.No;
            return MessageBoxResult.OK;
        }
    }
}
