/*
 * Wraps the handle of a form's window menu. FromForm is the only way to build an instance; it asks
 * user32 for the menu, and the other methods then append items to that same handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The system menu of a form, through user32. FromForm throws NoSystemMenuException when the form
/// has none, or when user32 cannot be called, as under Mono.
/// </summary>
public class SystemMenu
{
    private IntPtr m_hSystemMenu;

    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr hMenu, MenuItemFlags uFlags, int uIDNewItem, string strNewItem);

    [DllImport("user32.dll")]
    private static extern bool SetMenuItemBitmaps(IntPtr hMenu, int uPosition, MenuItemFlags uFlags, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked);

    private SystemMenu(IntPtr hSystemMenu)
    {
        m_hSystemMenu = hSystemMenu;
    }

    public static SystemMenu FromForm(Form form)
    {
        IntPtr hSystemMenu;
        try
        {
            // Reading form.Handle creates the window if it does not exist yet; bRevert false
            // returns the menu for changing instead of resetting it.
            hSystemMenu = GetSystemMenu(form.Handle, false);
        }
        catch (Exception e)
        {
            // Only a missing user32 or entry point becomes NoSystemMenuException; any other
            // exception is rethrown with its stack intact.
            if (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                throw new NoSystemMenuException();
            }
            throw;
        }
        if (hSystemMenu == IntPtr.Zero)
        {
            throw new NoSystemMenuException();
        }
        return new SystemMenu(hSystemMenu);
    }

    public void AppendSeparator()
    {
        AppendMenu(m_hSystemMenu, MenuItemFlags.mfSeparator, 0, null);
    }

    /// <summary>
    /// Windows reports a click on this item as WM_SYSCOMMAND carrying id.
    /// </summary>
    public void AppendMenu(int id, string strText)
    {
        AppendMenu(m_hSystemMenu, MenuItemFlags.mfString, id, strText);
    }

    public void SetMenuItemBitmaps(int id, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked)
    {
        // mfByCommand makes id a command identifier rather than a position in the menu.
        SetMenuItemBitmaps(m_hSystemMenu, id, MenuItemFlags.mfByCommand, hBitmapUnchecked, hBitmapChecked);
    }
}
