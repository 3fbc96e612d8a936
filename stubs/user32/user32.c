/* Stand-in for Windows user32.dll: SetWindowPos, the one call the add-in P/Invokes.
 * On Linux the add-in has already set the WinForms bounds itself, so this does nothing and
 * reports success. Mono looks for "user32.dll" as libuser32.so on LD_LIBRARY_PATH. */
int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, int uFlags)
{
    (void)hWnd;
    (void)hWndInsertAfter;
    (void)x;
    (void)y;
    (void)cx;
    (void)cy;
    (void)uFlags;
    return 1;
}
