using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System;
using Newtonsoft.Json;
using System.Windows.Controls;

using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;

using System.Drawing;
using WinFormsIntegration = System.Windows.Forms.Integration; // Alias for WindowsFormsIntegration
using WinFormContextMenuStrip = System.Windows.Forms.ContextMenuStrip; // Alias for WinForms ContextMenuStrip
using WinFormToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem; // Alias for WinForms ToolStripMenuItem
using System.Windows.Forms;
using AlveVik;
using WinFormEvent = System.EventHandler; // Alias for WinForms EventHandler
using System.Windows.Controls.Primitives;
using AlveVik.Models; // Import model namespace

namespace ipcHandlers;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class NativeContextMenuWinForms
{
    // Public method to spawn the context menu
    public void SpawnContextMenu(string requestString)
    {
        // Deserialize the request string to CiderContextMenuRequest
        var request = JsonConvert.DeserializeObject<CiderContextMenuRequest>(requestString);

        // Call the task that spawns the context menu
        SpawnContextMenuTask(request);
    }

    // Return the result of the context menu action
    public void ReturnResult(string result)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() => {
            CoreWV.WV.ExecuteScriptAsync("window.CiderApp.nativeBridgeResponder.contextMenuResult(\"" + System.Web.HttpUtility.JavaScriptStringEncode(result) + "\")");
        });
    }

    // Spawn the context menu and return the result via a TaskCompletionSource
    public void SpawnContextMenuTask(CiderContextMenuRequest request)
    {
        var promise = new TaskCompletionSource<string>();
        var menu = CreateMenuRoot(request.items, promise);  // Create the root context menu
        menu.AutoClose = true;

        // Show the context menu at the specified location
        menu.Show(MainWindow.DummyControl, new System.Drawing.Point(request.x, request.y));

        // Handle the result when the task completes
        promise.Task.ContinueWith(task =>
        {
            ReturnResult(task.Result);
        });

        // Closed comes for every way the menu ends, before a clicked item's Click, so the menu is
        // settled and released only once that has run
        menu.Closed += (sender, e) => menu.BeginInvoke(() =>
        {
            menu.Close();
            if (!promise.Task.IsCompleted)
            {
                promise.SetResult("cancelled");
            }
            menu.Dispose();
        });
    }

    // Create the root context menu and add child items
    public WinFormContextMenuStrip CreateMenuRoot(CiderContextMenuItem[] children, TaskCompletionSource<string> promise)
    {
        var contextMenuStrip = new WinFormContextMenuStrip();

        // Add menu items to the context menu
        foreach (var child in children)
        {
            contextMenuStrip.Items.Add(CreateMenuItem(child, promise));
        }

        return contextMenuStrip;
    }

    // Create a menu item for the context menu
    public ToolStripItem CreateMenuItem(CiderContextMenuItem item, TaskCompletionSource<string> promise)
    {
        if (item.type == "separator")
        {
            // Handle separator item
            return new ToolStripSeparator();
        }
        else
        {
            var menuItem = new WinFormToolStripMenuItem
            {
                Text = item.label,
                Enabled = item.enabled
            };

            // Add the Click event if there are no children
            if (item.children == null)
            {
                menuItem.Click += (sender, e) => promise.SetResult(item.actionId);
            }

            // Handle children for the menu item
            if (item.children != null)
            {
                foreach (var child in item.children)
                {
                    menuItem.DropDownItems.Add(CreateMenuItem(child, promise));
                }
            }

            return menuItem;
        }
    }
}
