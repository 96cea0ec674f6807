/* Stand-in for the five Windows user32 functions OutNet calls (AccountsWindow.Startup.cs), loaded by Mono through the dllmap in App.config.
   It answers as a Windows on which the hotkey and the clipboard listener cannot be registered: the four calls return FALSE and
   the clipboard sequence number is 0, so CopyWebsitePrompt copies the prompt plainly. Built by OutNet.csproj: cc -shared -fPIC. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 0; }
int UnregisterHotKey(void *window, int id) { return 0; }
int AddClipboardFormatListener(void *window) { return 0; }
int RemoveClipboardFormatListener(void *window) { return 0; }
unsigned GetClipboardSequenceNumber(void) { return 0; }
