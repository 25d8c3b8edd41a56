/*
 * Stand-in for Windows' global hotkey service (RegisterHotKey and UnregisterHotKey in user32.dll).
 * Built off Windows as libuser32.so beside BelviTix.exe, where Mono finds it for user32.dll. It
 * accepts every registration; no key press reaches the app through it, so the tray menu's Dictate
 * item, which runs the same handler, stands for the hotkey.
 */
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key)
{
    (void)window; (void)id; (void)modifiers; (void)key;
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    (void)window; (void)id;
    return 1;
}
