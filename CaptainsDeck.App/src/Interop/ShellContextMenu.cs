using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CaptainsDeck.App.Interop;

/// <summary>
/// The Explorer shell context menu for one or more files or folders. WinUI 3 ships no
/// shell-menu support, so this calls the COM menu surface directly: resolve pidls, bind
/// IContextMenu, populate a popup, track it, then invoke the chosen command. Every COM object
/// is released in the same call that created it.
/// </summary>
public static class ShellContextMenu
{
    // Command id ranges. 0 is reserved by the shell for the default verb. Extra items start at
    // 0x8000 so they can never collide with a shell command id.
    private const uint FirstShellId = 1;
    private const uint LastShellId = 0x7FFF;
    private const uint FirstExtraId = 0x8000;

    private const uint MF_BYPOSITION = 0x0400;
    private const uint MF_STRING = 0x0000;
    private const uint MF_SEPARATOR = 0x0800;
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint TPM_RIGHTBUTTON = 0x0002;

    private const uint CMF_NORMAL = 0x00000000;
    private const uint CMF_EXPLORE = 0x00000004;
    private const uint CMF_CANRENAME = 0x00000010;
    private const uint CMF_EXTENDEDVERBS = 0x00000100;

    private const uint GCS_VERBW = 4;

    private const uint CMIC_MASK_UNICODE = 0x00004000;
    private const uint CMIC_MASK_PTINVOKE = 0x20000000;
    private const uint CMIC_MASK_ASYNCOK = 0x00100000;
    private const uint CMIC_MASK_SHIFT_DOWN = 0x10000000;
    private const uint CMIC_MASK_CONTROL_DOWN = 0x40000000;

    private const uint WM_INITMENUPOPUP = 0x0117;
    private const uint WM_DRAWITEM = 0x002B;
    private const uint WM_MEASUREITEM = 0x002C;
    private const uint WM_MENUCHAR = 0x0120;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint bindCtx, out nint pidl,
        uint sfgaoIn, out uint sfgaoOut);

    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(nint pidl, ref Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppv, nint ppidlLast);

    [DllImport("shell32.dll")]
    private static extern int SHGetDesktopFolder(out IShellFolder ppshf);

    [DllImport("shell32.dll")]
    private static extern nint ILFindLastID(nint pidl);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(nint pv);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    private static extern int GetMenuItemCount(nint hMenu);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMenuStringW(nint hMenu, uint item, StringBuilder text, int max, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetMenuState(nint hMenu, uint item, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DeleteMenu(nint hMenu, uint position, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool InsertMenuW(nint hMenu, uint position, uint flags, nuint idNewItem, string? text);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint hMenu, uint flags, int x, int y, nint hwnd, nint tpm);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vKey);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out MSG msg, nint hWnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    /// <summary>
    /// Shows the shell menu at a screen position. With <paramref name="items"/> null it is the
    /// folder's own background menu — new file/folder, paste, view, sort — handed over as the
    /// folder's view object, which is what Explorer does for a click on empty space. The result
    /// names a picked extra item, or a verb the caller handles itself; any other shell command is
    /// run in place.
    /// </summary>
    public static Task<MenuPick> ShowAsync(
        nint ownerHwnd, string folder, IReadOnlyList<string> items, int screenX, int screenY,
        IReadOnlyList<MenuExtra> extras, ISet<string> handleVerbs)
    {
        // Diagnostics: which apartment the caller lives on, so a missing menu entry can be
        // traced back to the thread it was asked for from.
        CaptainsDeck.App.Diagnostics.AppLog.Info("menu: ui thread apartment=" + ApartmentName());
        return ShellThread.Run(() => Show(ownerHwnd, folder, items, screenX, screenY, extras, handleVerbs));
    }

    /// <summary>Runs a single shell verb on the given items — no menu, just the action.</summary>
    public static Task<bool> InvokeVerbAsync(nint ownerHwnd, string folder,
        IReadOnlyList<string> items, string verb) =>
        ShellThread.Run(() =>
        {
            var pidls = new List<nint>();
            object? parent = null;
            object? menuObj = null;
            nint hMenu = 0;
            nint verbAnsi = Marshal.StringToHGlobalAnsi(verb);
            nint verbWide = Marshal.StringToHGlobalUni(verb);
            nint dirWide = Marshal.StringToHGlobalUni(folder);
            nint dirAnsi = Marshal.StringToHGlobalAnsi(folder);
            try
            {
                // Binding uses the shell thread's host window; the caller's window is given only
                // to InvokeCommand.
                var cm = ItemsMenu(ShellThread.HostWindow, items, pidls, out parent, out menuObj);
                if (cm is null)
                {
                    return false;
                }

                hMenu = CreatePopupMenu();
                // Handlers only know their verbs once the menu is populated, so QueryContextMenu
                // must run before invoking by name.
                if (cm.QueryContextMenu(hMenu, 0, FirstShellId, LastShellId, CMF_NORMAL) < 0)
                {
                    return false;
                }

                var invoke = new CMINVOKECOMMANDINFOEX
                {
                    cbSize = (uint)Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                    fMask = CMIC_MASK_UNICODE | CMIC_MASK_ASYNCOK,
                    hwnd = ownerHwnd,
                    lpVerb = verbAnsi,           // mask asks for W, but ANSI fields stay valid
                    lpVerbW = verbWide,
                    lpDirectory = dirAnsi,
                    lpDirectoryW = dirWide,
                    nShow = 1,                   // SW_SHOWNORMAL
                };
                return cm.InvokeCommand(ref invoke) >= 0;
            }
            catch (Exception ex) when (ex is COMException or ArgumentException or UnauthorizedAccessException
                                       or System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException)
            {
                // Any other exception passes on into the returned task as a fault.
                return false;   // no handler, bad path — the caller falls back
            }
            finally
            {
                if (hMenu != 0)
                {
                    DestroyMenu(hMenu);
                }

                if (menuObj is not null)
                {
                    Marshal.FinalReleaseComObject(menuObj);
                }

                if (parent is not null)
                {
                    Marshal.FinalReleaseComObject(parent);
                }

                foreach (nint p in pidls)
                {
                    CoTaskMemFree(p);
                }

                // All four strings were allocated before the try, so they are freed on every path,
                // including an early false.
                Marshal.FreeHGlobal(verbAnsi);
                Marshal.FreeHGlobal(verbWide);
                Marshal.FreeHGlobal(dirWide);
                Marshal.FreeHGlobal(dirAnsi);
            }
        });

    /// <summary>
    /// The apartment this thread is in, for diagnostics only. Shell COM objects are
    /// apartment-bound, so when a menu misses an extension it is worth knowing which apartment
    /// its call came from: the same call that works from one and not another is the one to chase.
    /// </summary>
    private static string ApartmentName()
    {
        return CoGetApartmentType(out int type, out int qualifier) < 0 ? "none" : $"{type}/{qualifier}";
    }

    [DllImport("ole32.dll", PreserveSig = true)]
    private static extern int CoGetApartmentType(out int type, out int qualifier);

    /// <summary>
    /// The shell thread. Shell menus need a real STA thread with its own message loop; running
    /// the whole sequence on one fixes that in one place, whatever thread the caller is on.
    ///
    /// The thread's message window is also what answers <c>IContextMenu2/3::HandleMenuMsg</c> —
    /// with a null window those calls fail and item icons (which extensions draw through them)
    /// never appear.
    /// </summary>
    private static class ShellThread
    {
        /// <summary>
        /// Sits in the WM_APP range (0x8000 upward), which is free for private use by the
        /// application.
        /// </summary>
        private const uint WM_RUN = 0x8000 + 0x04CD;

        private static readonly ConcurrentQueue<Action> s_work = new();
        /// <summary>
        /// Kept in a static field so the delegate is never collected. Its function pointer is
        /// registered with the window class and must stay callable for the thread's whole life.
        /// </summary>
        private static readonly WndProc s_proc = Proc;
        private static readonly object s_lock = new();
        private static nint s_hwnd;

        /// <summary>
        /// The menu currently popped, if it supports the owner-draw messages. Context menus are
        /// modal, so only one is ever live; the host window reads this from its own thread.
        /// </summary>
        [ThreadStatic]
        public static object? ActiveMenu;

        public static nint HostWindow => s_hwnd;

        public static Task<T> Run<T>(Func<T> work)
        {
            EnsureStarted();
            // Continuations are kept off the shell thread. Running them inline there would execute
            // caller code inside Proc and hold up its message loop.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            s_work.Enqueue(() =>
            {
                try
                {
                    tcs.SetResult(work());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            // Posted after the enqueue so Proc always finds the work. Proc drains the whole queue,
            // so one message can run several items and a later message may find nothing, which is
            // harmless.
            PostMessageW(s_hwnd, WM_RUN, 0, 0);
            return tcs.Task;
        }

        private static void EnsureStarted()
        {
            lock (s_lock)
            {
                if (s_hwnd != 0)
                {
                    return;
                }

                using var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    var wc = new WNDCLASSEXW
                    {
                        cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                        lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_proc),
                        hInstance = GetModuleHandleW(null),
                        lpszClassName = "CaptainsDeckShellHost",
                    };
                    RegisterClassExW(ref wc);
                    // WS_EX_TOOLWINDOW keeps this zero-sized popup window off the taskbar. It
                    // exists only to own menus and receive messages.
                    s_hwnd = CreateWindowExW(0x80 /*WS_EX_TOOLWINDOW*/, "CaptainsDeckShellHost", "Captain's Deck shell host",
                        0x80000000 /*WS_POPUP*/, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
                    ready.Set();

                    // GetMessageW returns 0 on WM_QUIT and -1 on error; both end the loop.
                    while (GetMessageW(out MSG m, 0, 0, 0) > 0)
                    {
                        TranslateMessage(ref m);
                        DispatchMessageW(ref m);
                    }
                })
                {
                    // Background, so an open message loop does not keep the process alive at exit.
                    IsBackground = true,
                    Name = "Shell STA",
                };
                // The apartment must be set before Start; it cannot be changed once the thread
                // runs.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Blocks until the thread has set s_hwnd, so the first Run never posts to a zero
                // window handle.
                ready.Wait();
            }
        }

        private static nint Proc(nint hWnd, uint msg, nint wParam, nint lParam)
        {
            try
            {
                if (msg == WM_RUN)
                {
                    while (s_work.TryDequeue(out var w))
                    {
                        // Each work item catches its own exceptions into its task, so one failing
                        // item does not stop the rest of the queue.
                        w();
                    }

                    return 0;
                }

                // Pass the menu messages to the menu's own handlers, so owner-drawn items and
                // check-marks render. IContextMenu3 is the later interface and supersedes 2.
                if (msg is WM_DRAWITEM or WM_MEASUREITEM or WM_INITMENUPOPUP or WM_MENUCHAR)
                {
                    if (ActiveMenu is IContextMenu3 cm3)
                    {
                        if (cm3.HandleMenuMsg2(msg, wParam, lParam, out nint r) >= 0)
                        {
                            // WM_MENUCHAR returns the handler's own result. Draw and measure
                            // return 1 to report the item as handled, and WM_INITMENUPOPUP returns
                            // 0.
                            return msg == WM_MENUCHAR ? r : (msg is WM_DRAWITEM or WM_MEASUREITEM ? 1 : 0);
                        }
                    }
                    else if (ActiveMenu is IContextMenu2 cm2 && msg != WM_MENUCHAR &&
                             cm2.HandleMenuMsg(msg, wParam, lParam) >= 0)
                    {
                        return msg is WM_DRAWITEM or WM_MEASUREITEM ? 1 : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception must not unwind through the native dispatch frames. It is logged
                // and the message falls through to default handling.
                CaptainsDeck.App.Diagnostics.AppLog.Info("menu host: " + ex.GetType().Name + " " + ex.Message);
            }

            return DefWindowProcW(hWnd, msg, wParam, lParam);
        }
    }

    /// <summary>Populates and tracks a menu on the shell thread. No WinUI types cross in here.</summary>
    private static MenuPick Show(
        nint ownerHwnd, string folder, IReadOnlyList<string> items, int screenX, int screenY,
        IReadOnlyList<MenuExtra> extras, ISet<string> handleVerbs)
    {
        nint hwnd = ShellThread.HostWindow;
        void Step(string n) => CaptainsDeck.App.Diagnostics.AppLog.Info("menu: " + n);

        Step($"start items={items?.Count ?? -1} at {screenX},{screenY} apartment={ApartmentName()}");
        var pidls = new List<nint>();
        object? parent = null;
        object? menuObj = null;
        nint hMenu = 0;
        try
        {
            var cm = items is null
                ? BackgroundMenu(hwnd, folder, pidls, out parent, out menuObj)
                : ItemsMenu(hwnd, items, pidls, out parent, out menuObj);
            Step($"got IContextMenu={cm is not null} cm3={menuObj is IContextMenu3}");
            if (cm is null)
            {
                // No menu object means an empty pick, not an exception.
                return default;
            }

            hMenu = CreatePopupMenu();
            // 0x10 is VK_SHIFT. The high bit of GetKeyState means the key is down, and then the
            // extended verbs are requested.
            bool shift = (GetKeyState(0x10) & 0x8000) != 0;
            uint flags = CMF_NORMAL | CMF_EXPLORE | CMF_CANRENAME |
                         (shift ? CMF_EXTENDEDVERBS : 0);
            // The shell gets ids 1 to 0x7FFF. Id 0 is left unused because TrackPopupMenuEx also
            // returns 0 when nothing is picked. A negative HRESULT means the menu could not be
            // populated.
            int hr = cm.QueryContextMenu(hMenu, 0, FirstShellId, LastShellId, flags);
            Step($"QueryContextMenu hr=0x{hr:X8}, items={GetMenuItemCount(hMenu)}");
            if (hr < 0)
            {
                // Throws into the returned task; the finally below still releases the menu, COM
                // objects and pidls.
                Marshal.ThrowExceptionForHR(hr);
            }

            // Our own items go in above the shell's. A separator is placed only where there is
            // something below it to separate from.
            uint at = 0;
            foreach (MenuExtra e in extras)
            {
                if (e.Separator)
                {
                    InsertMenuW(hMenu, at++, MF_BYPOSITION | MF_SEPARATOR, UIntPtr.Zero, null);
                }
                else
                {
                    // An extra with Id 2 gets command id 0x8002, outside the shell's range.
                    InsertMenuW(hMenu, at++, MF_BYPOSITION | MF_STRING, (uint)(FirstExtraId + e.Id), e.Text);
                }
            }

            // The dividing separator goes in only when shell items exist below the extras.
            if (extras.Count > 0 && GetMenuItemCount(hMenu) > at)
            {
                InsertMenuW(hMenu, at, MF_BYPOSITION | MF_SEPARATOR, UIntPtr.Zero, null);
            }

            // Never leave a separator at either end. Checked after everything is in place, since a
            // shell item can be hidden outright and ours can be absent — either can orphan one.
            RemoveExtraSeparators(hMenu);
            // The full entry list is written only when CD_AGENT_DIR is set, since it reads every
            // item.
            if (Environment.GetEnvironmentVariable("CD_AGENT_DIR") is not null)
            {
                Step("entries: " + DescribeMenu(hMenu));
            }

            // The menu's owner must be foreground, or the popup does not close when the user
            // clicks elsewhere.
            SetForegroundWindow(hwnd);
            // Set only while the menu is tracked, so Proc forwards owner-draw messages to this
            // menu and to nothing stale. The finally clears it even if tracking throws.
            ShellThread.ActiveMenu = menuObj;
            uint picked;
            try
            {
                picked = TrackPopupMenuEx(hMenu, TPM_RETURNCMD | TPM_RIGHTBUTTON,
                    screenX, screenY, hwnd, 0);
            }
            finally
            {
                ShellThread.ActiveMenu = null;
                // TPM_RETURNCMD dismisses without posting back, and a thread's next tracking call
                // waits for its own queue — so anything still queued behind the menu would stall.
                PostMessageW(hwnd, 0, 0, 0);
            }

            // Re-read after the menu closes, so Shift held at the moment of the click is what gets
            // reported.
            shift = (GetKeyState(0x10) & 0x8000) != 0;
            Step($"picked {picked}");

            // Gives the foreground back to the app window the request came from.
            SetForegroundWindow(ownerHwnd);
            if (picked == 0)
            {
                return default;
            }

            if (picked >= FirstExtraId)
            {
                // Extra ids are offset by 0x8000. An item with Id 3 comes back as 0x8003 and is
                // reported as 3.
                return new MenuPick((int)(picked - FirstExtraId), null, shift);
            }

            // Shell handlers count from the idCmdFirst they were given. With idCmdFirst 1, command
            // id 5 is offset 4.
            string? pickedVerb = GetVerb(cm, picked - FirstShellId);
            Step("verb=" + (pickedVerb ?? "?"));
            // GetVerb lowercases the verb, so handleVerbs must hold lowercase names to match. A
            // pick whose verb cannot be read is always run in place.
            if (pickedVerb != null && handleVerbs.Contains(pickedVerb))
            {
                return new MenuPick(-1, pickedVerb, shift);
            }

            Invoke(cm, ownerHwnd, folder, picked - FirstShellId, screenX, screenY);
            return new MenuPick(-1, null, shift);
        }
        finally
        {
            if (hMenu != 0)
            {
                DestroyMenu(hMenu);
            }

            if (menuObj is not null)
            {
                Marshal.FinalReleaseComObject(menuObj);
            }

            if (parent is not null)
            {
                Marshal.FinalReleaseComObject(parent);
            }

            // Pidls are freed last. The child pointers handed to GetUIObjectOf point into them,
            // and the menu and folder objects built from them are released first.
            foreach (nint p in pidls)
            {
                CoTaskMemFree(p);
            }
        }
    }

    /// <summary>
    /// Removes separators at either end of the menu and any that directly follow another
    /// separator. Walks from the bottom up, so a deletion never shifts an index still to be checked.
    /// </summary>
    private static void RemoveExtraSeparators(nint hMenu)
    {
        bool IsSep(int i) => (GetMenuState(hMenu, (uint)i, MF_BYPOSITION) & MF_SEPARATOR) != 0;
        // Example: separators at 3 and 4 in a five-item menu. Index 4 is last and goes; the count
        // becomes 4, so index 3 is now last and goes too. The count is re-read each pass for this
        // reason.
        for (int i = GetMenuItemCount(hMenu) - 1; i >= 0; i--)
        {
            int count = GetMenuItemCount(hMenu);
            if (!IsSep(i))
            {
                continue;
            }

            // Of two adjacent separators, the lower one is removed and the upper one is checked
            // next.
            if (i == 0 || i == count - 1 || IsSep(i - 1))
            {
                DeleteMenu(hMenu, (uint)i, MF_BYPOSITION);
            }
        }
    }

    private static string DescribeMenu(nint hMenu)
    {
        var parts = new List<string>();
        int count = GetMenuItemCount(hMenu);
        for (int i = 0; i < count; i++)
        {
            var sb = new StringBuilder(128);
            GetMenuStringW(hMenu, (uint)i, sb, sb.Capacity, MF_BYPOSITION);
            uint state = GetMenuState(hMenu, (uint)i, MF_BYPOSITION);
            if ((state & MF_SEPARATOR) != 0)
            {
                parts.Add("|");
            }
            else
            {
                // Bits 1 and 2 are MF_GRAYED and MF_DISABLED. Ampersands are dropped so mnemonic
                // markers do not appear in the log text.
                parts.Add(sb.ToString().Replace("&", "") + ((state & 3) != 0 ? "(off)" : ""));
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Builds an IContextMenu for one or more files or folders. The items are bound through the
    /// parent folder of the first one and handed over as its children.
    /// </summary>
    private static IContextMenu? ItemsMenu(nint hwnd, IReadOnlyList<string> items,
        List<nint> pidls, out object? parent, out object? menuObj)
    {
        parent = null;
        menuObj = null;
        var children = new nint[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            int h = SHParseDisplayName(items[i], 0, out nint pidl, 0, out _);
            if (h < 0)
            {
                Marshal.ThrowExceptionForHR(h);
            }

            // A pidl is recorded only after a successful parse. If a later item throws, the
            // caller's finally frees exactly the ones already allocated.
            pidls.Add(pidl);
            // ILFindLastID returns a pointer into the pidl it was given, not a new allocation.
            // These child pointers stay valid only while the full pidls in the list are alive, so
            // only the list entries are ever freed.
            children[i] = ILFindLastID(pidl);
        }

        Guid iid = typeof(IShellFolder).GUID;
        // Every item is passed as a child of the first item's parent, so the items are expected to
        // share that folder. With an empty list, pidls[0] throws ArgumentOutOfRangeException;
        // InvokeVerbAsync's ArgumentException filter turns that into false.
        int hr = SHBindToParent(pidls[0], ref iid, out parent, 0);
        if (hr < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
        }

        Guid g = typeof(IContextMenu).GUID;
        ((IShellFolder)parent).GetUIObjectOf(hwnd, (uint)children.Length, children, ref g, 0, out menuObj);
        return menuObj as IContextMenu;
    }

    /// <summary>The folder's own background menu, handed over as its view object.</summary>
    private static IContextMenu? BackgroundMenu(nint hwnd, string folder,
        List<nint> pidls, out object? parent, out object? menuObj)
    {
        parent = null;
        menuObj = null;
        int h = SHParseDisplayName(folder, 0, out nint pidl, 0, out _);
        if (h < 0)
        {
            Marshal.ThrowExceptionForHR(h);
        }

        pidls.Add(pidl);
        SHGetDesktopFolder(out IShellFolder desktop);
        try
        {
            Guid iid = typeof(IShellFolder).GUID;
            // The desktop folder binds an absolute pidl such as a parsed path. It is released at
            // once because only the bound folder is needed.
            desktop.BindToObject(pidl, 0, ref iid, out parent);
        }
        finally
        {
            Marshal.FinalReleaseComObject(desktop);
        }

        Guid g = typeof(IContextMenu).GUID;
        ((IShellFolder)parent).CreateViewObject(hwnd, ref g, out menuObj);
        return menuObj as IContextMenu;
    }

    private static string? GetVerb(IContextMenu cm, uint offset)
    {
        try
        {
            var sb = new StringBuilder(256);
            // A handler that reports no verb, returns an empty one, or throws gives null.
            return cm.GetCommandString(offset, GCS_VERBW, 0, sb, (uint)sb.Capacity) >= 0 && sb.Length > 0
                ? sb.ToString().ToLowerInvariant()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Invoke(IContextMenu cm, nint hwnd, string folder, uint offset, int x, int y)
    {
        nint dirWide = Marshal.StringToHGlobalUni(folder);
        nint dirAnsi = Marshal.StringToHGlobalAnsi(folder);
        try
        {
            var invoke = new CMINVOKECOMMANDINFOEX
            {
                cbSize = (uint)Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE | CMIC_MASK_ASYNCOK |
                        ((GetKeyState(0x11) & 0x8000) != 0 ? CMIC_MASK_CONTROL_DOWN : 0) |
                        ((GetKeyState(0x10) & 0x8000) != 0 ? CMIC_MASK_SHIFT_DOWN : 0),
                hwnd = hwnd,
                lpVerb = (nint)offset,
                lpVerbW = (nint)offset,
                lpDirectory = dirAnsi,
                lpDirectoryW = dirWide,
                nShow = 1,                       // SW_SHOWNORMAL
                ptInvoke = new POINT { X = x, Y = y },
            };
            int invokeResult = cm.InvokeCommand(ref invoke);
            // A command the user cancelled is not a failure; anything else is.
            if (invokeResult < 0 && (uint)invokeResult != 0x800704C7 /*ERROR_CANCELLED*/)
            {
                // The exception faults the task returned by ShowAsync; Show's finally still
                // releases everything.
                Marshal.ThrowExceptionForHR(invokeResult);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(dirWide);
            Marshal.FreeHGlobal(dirAnsi);
        }
    }

    /// <summary>
    /// Field order must match the native CMINVOKECOMMANDINFOEX exactly, because cbSize and every
    /// offset come from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CMINVOKECOMMANDINFOEX
    {
        public uint cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        public nint lpParameters;
        public nint lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        public nint lpTitle;
        public nint lpVerbW;
        public nint lpParametersW;
        public nint lpDirectoryW;
        public nint lpTitleW;
        public POINT ptInvoke;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    /// <summary>IContextMenu — PreserveSig so HRESULTs come back as values rather than exceptions.</summary>
    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(nint hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        int GetCommandString(nuint idCmd, uint uType, nint reserved,
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder? pszName, uint cchMax);
    }

    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig]
        int QueryContextMenu(nint hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        int GetCommandString(nuint idCmd, uint uType, nint reserved,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder? pszName, uint cchMax);

        [PreserveSig]
        int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        [PreserveSig]
        int QueryContextMenu(nint hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        int GetCommandString(nuint idCmd, uint uType, nint reserved,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder? pszName, uint cchMax);

        [PreserveSig]
        int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);

        [PreserveSig]
        int HandleMenuMsg2(uint uMsg, nint wParam, nint lParam, out nint plResult);
    }

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// CharSet.Unicode marshals both strings as wide pointers, which RegisterClassExW expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        void ParseDisplayName(nint hwnd, nint pbc,
            [MarshalAs(UnmanagedType.LPWStr)]
            string name, nint eaten, out nint pidl, nint attrs);

        void EnumObjects(nint hwnd, uint flags, out nint enumIdList);

        void BindToObject(nint pidl, nint pbc, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        void BindToStorage(nint pidl, nint pbc, ref Guid riid, out nint ppv);

        [PreserveSig]
        int CompareIDs(nint lParam, nint pidl1, nint pidl2);

        void CreateViewObject(nint hwndOwner, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        void GetAttributesOf(uint cidl,
            [MarshalAs(UnmanagedType.LPArray)]
            nint[] apidl, ref uint rgfInOut);

        void GetUIObjectOf(nint hwndOwner, uint cidl,
            [MarshalAs(UnmanagedType.LPArray)]
            nint[] apidl, ref Guid riid, nint rgfReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        void GetDisplayNameOf(nint pidl, uint flags, nint pName);

        void SetNameOf(nint hwnd, nint pidl,
            [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, out nint ppidlOut);
    }

    /// <summary>
    /// Lets Win32 popup menus (this shell menu among them) follow Windows' dark mode. uxtheme
    /// exports the two calls only by ordinal: 135 SetPreferredAppMode (1 = allow dark) and 136
    /// FlushMenuThemes. A Windows without them keeps light menus.
    /// </summary>
    public static void AllowDarkMenus()
    {
        var uxtheme = LoadLibraryW("uxtheme.dll");
        if (uxtheme == 0) return;
        var setMode = GetProcAddress(uxtheme, 135);
        if (setMode != 0) Marshal.GetDelegateForFunctionPointer<SetPreferredAppMode>(setMode)(1);
        var flush = GetProcAddress(uxtheme, 136);
        if (flush != 0) Marshal.GetDelegateForFunctionPointer<FlushMenuThemes>(flush)();
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SetPreferredAppMode(int mode);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void FlushMenuThemes();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryW(string name);

    [DllImport("kernel32.dll")]
    private static extern nint GetProcAddress(nint module, nint ordinal);
}
