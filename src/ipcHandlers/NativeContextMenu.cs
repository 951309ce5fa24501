/*
 * Builds WPF context menus from JSON requests and reports the chosen action to the page through
 * CoreWV.WV. All items of one menu share a TaskCompletionSource: a leaf click completes it with
 * the item's actionId, a close without a choice completes it with "cancelled", and a continuation
 * then passes the value to ReturnResult. Icons are registered beforehand as base64 images in the
 * static IconCache and looked up by name plus a theme suffix. The font set by SetFont is resolved
 * and cached by CurrentFontFamily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Newtonsoft.Json;

using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using Separator = System.Windows.Controls.Separator;
using System.Threading.Tasks;

using AlveVik.Models;
using AlveVik;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Microsoft.Web.WebView2.Core;

namespace ipcHandlers;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class NativeContextMenu
{
    // Cache for loaded icons
    public static Dictionary<string, Image> IconCache = new Dictionary<string, Image>();
    /// <summary>
    /// Static, so SetFont on any instance affects every menu built afterwards; this holds the key
    /// used by CachedFonts.
    /// </summary>
    public static string CurrentFont = "Figtree";
    /// <summary>
    /// Resolved fonts per key for the life of the process; nothing is ever removed.
    /// </summary>
    private static Dictionary<string, FontFamily> CachedFonts = new Dictionary<string, FontFamily>()
    {
        { "Default", new FontFamily("Segoe UI Variable Text") },
    };

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Horizontal DPI scale of the main window, e.g. 1.5 at 144 DPI; MainWindow must be set.
    /// </summary>
    private static double GetSystemDpiScale()
    {
        return VisualTreeHelper.GetDpi(Application.Current.MainWindow).DpiScaleX;
    }

    /// <summary>
    /// Figtree and Pretendard are checked as files relative to the current working directory but
    /// loaded from the packed /Resources/fonts resources, falling back to Segoe UI Variable Text
    /// when the file is missing; other keys are used as family names. The choice, fallback
    /// included, is cached, so a file added later is not picked up.
    /// </summary>
    public FontFamily CurrentFontFamily
    {
        get
        {
            if (CachedFonts.TryGetValue(CurrentFont, out var cachedFont))
            {
                return cachedFont;
            }

            FontFamily fontFamily;

            switch (CurrentFont)
            {
                case "Figtree":
                    var figtreePath = "./Resources/fonts/Figtree.ttf";
                    var figtreeName = "Figtree Medium";
                    if (File.Exists(figtreePath))
                    {
                        fontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/fonts/#" + figtreeName);
                    }
                    else
                    {
                        fontFamily = new FontFamily("Segoe UI Variable Text");
                    }
                    break;

                case "Pretendard":
                    var pretendardPath = "./Resources/fonts/Pretendard.ttf";
                    var pretendardName = "Pretendard Variable";
                    if (File.Exists(pretendardPath))
                    {
                        fontFamily = new FontFamily(new Uri("pack://application:,,,/"), "/Resources/fonts/#" + pretendardName);
                    }
                    else
                    {
                        fontFamily = new FontFamily("Segoe UI Variable Text");
                    }
                    break;

                default:
                    fontFamily = new FontFamily(CurrentFont);
                    break;
            }

            CachedFonts[CurrentFont] = fontFamily;
            return fontFamily;
        }
    }

    /// <summary>
    /// Display mode for keys containing "Segoe UI", Ideal otherwise; it tests the key, not the
    /// resolved family, so a Figtree key that fell back to Segoe UI still gets Ideal.
    /// </summary>
    private static TextFormattingMode CurrentTextFormattingMode
    { 
        get
        {
            if (CurrentFont.Contains("Segoe UI"))
            {
                return TextFormattingMode.Display;
            }
            return TextFormattingMode.Ideal;
        }
    }

    /// <summary>
    /// For a MenuItem it also centers the content and forces an Image icon to 16 by 16, the logical
    /// size Base64ToImage produces.
    /// </summary>
    private static void SetHighQualityTextRendering(FrameworkElement element)
    {
        // Enhanced text rendering for all elements
        TextOptions.SetTextFormattingMode(element, CurrentTextFormattingMode);
        TextOptions.SetTextRenderingMode(element, TextRenderingMode.ClearType);
        TextOptions.SetTextHintingMode(element, TextHintingMode.Animated);
        element.UseLayoutRounding = true;

        if (element is Control control)
        {
            // Set menu item alignment
            if (control is MenuItem menuItem)
            {
                menuItem.VerticalContentAlignment = VerticalAlignment.Center;
                if (menuItem.Icon is FrameworkElement iconElement)
                {
                    iconElement.VerticalAlignment = VerticalAlignment.Center;
                    // Ensure icons have proper scaling
                    if (iconElement is Image iconImage)
                    {
                        iconImage.Width = 16;
                        iconImage.Height = 16;
                        iconImage.Stretch = Stretch.Uniform;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts raw base64 or a data URL, decoding only the text between the first and second comma,
    /// e.g. "data:image/png;base64,XYZ" gives "XYZ". Any failure is logged and returns null.
    /// </summary>
    public Image Base64ToImage(string data)
    {
        try
        {
            var base64Data = data;
            if (data.Contains(","))
            {
                base64Data = data.Split(',')[1];
            }

            var bytes = Convert.FromBase64String(base64Data);
            using var ms = new MemoryStream(bytes);
            
            // Create high-quality bitmap source with DPI awareness
            using var bitmap = new System.Drawing.Bitmap(ms);
            // The GDI bitmap from GetHbitmap is freed in the finally, after a return or an
            // exception alike.
            var handle = bitmap.GetHbitmap();
            
            try
            {
                var dpiScale = GetSystemDpiScale();
                // 16 logical units times the DPI scale, truncated: 1.25 gives 20, 1.3 gives 20,
                // 1.5 gives 24.
                int pixelWidth = (int)(16 * dpiScale);
                int pixelHeight = (int)(16 * dpiScale);

                // Create bitmap source with high quality settings
                var source = Imaging.CreateBitmapSourceFromHBitmap(
                    handle,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(pixelWidth, pixelHeight)
                );
                
                // Freeze for better performance and rendering quality
                if (source.CanFreeze)
                    source.Freeze();
                
            // Create a new Image with optimized settings
            var image = new Image
            {
                    Source = source,
                        Width = 16,
                        Height = 16,
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true
            };

                // Set high quality rendering
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

            return image;
            }
            finally
            {
                DeleteObject(handle);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error converting base64 to image: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Channels are cast to byte, so values outside 0 to 255 wrap, e.g. 300 becomes 44; elements
    /// that reference MenuBarItemBackgroundSelected dynamically pick up the new brush.
    /// </summary>
    public void SetHighlightColor(int r, int g, int b)
    {
        var accentColor = System.Windows.Media.Color.FromArgb(255, (byte)r, (byte)g, (byte)b);
        Application.Current.Resources["MenuBarItemBackgroundSelected"] = new SolidColorBrush(accentColor);
    }

    /// <summary>
    /// Names containing Pretendard or Figtree are reduced to that key, with Figtree winning when
    /// both appear; other names are kept and later used as family names.
    /// </summary>
    public void SetFont(string fontName)
    {
        if (fontName.Contains("Pretendard"))
            fontName = "Pretendard";
        if (fontName.Contains("Figtree"))
            fontName = "Figtree";
        CurrentFont = fontName;
        Console.WriteLine("Font set to: " + CurrentFont);
    }

    /// <summary>
    /// Expects a JSON array of name and data entries, with names already carrying the :white or
    /// :black suffix the lookups add. A bad entry is logged and skipped without stopping the rest,
    /// and a repeated name overwrites the earlier image.
    /// </summary>
    public void RegisterIconCache(string IconsJSON)
    {
        try
        {
            var icons = JsonConvert.DeserializeObject<ImportedIcon[]>(IconsJSON);
            Console.WriteLine($"Registering {icons.Length} icons");

            foreach (var icon in icons)
            {
                try
                {
                    var image = Base64ToImage(icon.data);
                    if (image != null)
                    {
                        IconCache[icon.name] = image;
                        Console.WriteLine($"Successfully cached icon: {icon.name}");
                    }
                }
                catch (Exception iconEx)
                {
                    Console.WriteLine($"Error caching icon {icon.name}: {iconEx.Message}");
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error parsing icons JSON: " + e.Message);
        }
    }

    public bool HasIconInCache(string icon) 
    {
        // In the dark theme "copy" is looked up as "copy:white", in any other theme as
        // "copy:black".
        string key = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark ? $"{icon}:white" : $"{icon}:black";
        return IconCache.ContainsKey(key);
    }

    public Image GetIconFromCache(string icon)
    {
        string key = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark ? $"{icon}:white" : $"{icon}:black";

        if (IconCache.ContainsKey(key))
        {
            // Clone the image to avoid reference issues
            var sourceImage = IconCache[key];
            // A WPF element can have only one parent, so each menu item gets a new Image sharing
            // the cached frozen Source.
            var clone = new Image
            {
                Source = sourceImage.Source,
                Width = sourceImage.Width,
                Height = sourceImage.Height
            };
            
            // Preserve high quality rendering settings
            clone.SnapsToDevicePixels = true;
            clone.UseLayoutRounding = true;
            return clone;
        }
        return null;
    }

    /// <summary>
    /// Returns before any choice is made; the result reaches the page later through ReturnResult.
    /// This menu opens at the mouse position.
    /// </summary>
    public void SpawnContextMenu(string requestString)
    {
        var request = JsonConvert.DeserializeObject<CiderContextMenuRequest>(requestString);
        SpawnContextMenuTask(request);
    }

    public void ReturnResult(string result)
    {
        // Dispatcher.Invoke runs the script call on the UI thread, since this is reached from a
        // task continuation; JavaScriptStringEncode keeps the value inside the double-quoted
        // literal, e.g. a"b is sent as a\"b.
        Application.Current.Dispatcher.Invoke(() => {
            CoreWV.WV.ExecuteScriptAsync("window.CiderApp.nativeBridgeResponder.contextMenuResult(\"" + System.Web.HttpUtility.JavaScriptStringEncode(result) + "\")");
        });
    }

    public void SpawnContextMenuTask(CiderContextMenuRequest request)
    {
        // Whichever completes the shared promise first, a leaf click or the Closed handler,
        // decides the result; the IsCompleted check keeps Closed from setting a second value.
        var promise = new TaskCompletionSource<string>();
        var menu = CreateMenuRoot(request.items, promise);
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        
        // Set high quality text rendering on the menu
        SetHighQualityTextRendering(menu);
        
        menu.IsOpen = true;

        menu.Closed += (sender, e) =>
        {
            if (!promise.Task.IsCompleted)
            {
                promise.SetResult("cancelled");
            }
        };

        promise.Task.ContinueWith(task =>
        {
            ReturnResult(task.Result);
        });
    }

    public ContextMenu CreateMenuRoot(CiderContextMenuItem[] children, TaskCompletionSource<string> promise)
    {
        var menu = new ContextMenu();
        SetHighQualityTextRendering(menu);

        for (int i = 0; i < children.Length; i++)
        {
            // Separators are dropped only in the first or last top-level position, e.g.
            // [separator, A, separator, B, separator] gives A, separator, B; those in the middle
            // or inside submenus stay.
            if ((i == 0 || i == children.Length - 1) && children[i].type == "separator") continue;
            menu.Items.Add(CreateMenuItem(children[i], promise));
        }
        return menu;
    }

    /// <summary>
    /// Recursive: separators become Separator, and other entries become a MenuItem in the current
    /// font at size 14, with a themed icon when one is cached.
    /// </summary>
    public Control CreateMenuItem(CiderContextMenuItem item, TaskCompletionSource<string> promise)
    {
        if (item.type == "separator")
        {
            return new Separator();
        }

        var menuItem = new MenuItem
        {
            Header = item.label,
            IsEnabled = item.enabled,
            ToolTip = item.toolTip,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 6, 8, 6),
            FontFamily = CurrentFontFamily,
            FontSize = 14
        };

        // Set high quality text rendering on the menu item
        SetHighQualityTextRendering(menuItem);

        if (!string.IsNullOrEmpty(item.icon))
        {
            try
            {
                var iconImage = GetIconFromCache(item.icon);
                if (iconImage != null)
                {
                    // Set high quality rendering options
                    RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.HighQuality);
                    
                    menuItem.Icon = iconImage;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error setting icon for menu item {item.label}: {ex.Message}");
            }
        }

        // Null children makes a leaf that completes the promise with its actionId; any non-null
        // array, even an empty one, makes a submenu parent with no click handler.
        if (item.children == null)
        {
            menuItem.Click += (sender, e) => promise.SetResult(item.actionId);
        }
        else
        {
            foreach (var child in item.children)
            {
                menuItem.Items.Add(CreateMenuItem(child, promise));
            }
        }

        return menuItem;
    }
}
