/*
 * Puts a Windows Forms NotifyIcon behind ITrayIcon: InitializeTray sets the icon and builds a
 * context menu from MenuOption entries, a left click opens that menu, and EnableTray and
 * UpdateIcon change visibility and image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Telmevo.ElevateApp
{

    public class MenuOption
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public bool Enabled { get; set; }
        public EventHandler ClickHandler { get; set; }
    }

    public interface ITrayIcon
    {
        void InitializeTray(Icon icon, List<MenuOption> menuOptions);
        void EnableTray(bool enabled);
        void UpdateIcon(Icon icon);
    }

    class TrayIcon: ITrayIcon
    {
        /// <summary>
        /// One NotifyIcon per instance, shared by every method; each InitializeTray call adds
        /// another MouseUp handler.
        /// </summary>
        private NotifyIcon trayIcon = new NotifyIcon();

        public void InitializeTray(Icon icon, List<MenuOption> menuOptions)
        {
            // Exceptions are swallowed, so a failure can leave the icon set but no menu attached.
            try
            {
                trayIcon.Icon = icon;
                trayIcon.MouseUp += Tray_Icon_MouseUp;
                ContextMenu trayMenu = new ContextMenu();
                // Items are added in Index order, as MenuItem.Index is ignored before the item has a menu.
                foreach (MenuOption menuOption in menuOptions.OrderBy(o => o.Index))
                {
                    MenuItem menuItem = new MenuItem { Text = menuOption.Name, Index = menuOption.Index, Enabled = menuOption.Enabled };
                    // A null ClickHandler adds nothing, leaving the item inert when clicked.
                    menuItem.Click += menuOption.ClickHandler;
                    trayMenu.MenuItems.Add(menuItem);
                }
                trayIcon.ContextMenu = trayMenu;
            }
            catch (Exception) { }

        }

        private void Tray_Icon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // ShowContextMenu is non-public, so reflection opens the right-click menu on a
                // left click too.
                typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(trayIcon, null);
            }
        }

        /// <summary>
        /// NotifyIcon starts hidden; the icon appears only after this is called with true.
        /// </summary>
        public void EnableTray(bool enabled)
        {
            trayIcon.Visible = enabled;
        }

        public void UpdateIcon(Icon icon)
        {
            trayIcon.Icon = icon;
        }
    }
}
