/*
 * Stand-in for the three Windows calls MainForm declares from user32.dll and kernel32.dll,
 * for Mono on Linux (mapped by the dllmap entries in src/App.config).
 * RegisterHotKey grabs the key combination on the X root window with its own X connection;
 * a thread waits for the key and posts WM_HOTKEY to the form the way Mono's X11 driver posts
 * its own messages: a ClientMessage of type _SWF_PostMessageAtom sent to the form's window.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_WIN 0x0008
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 16

struct hotkey
{
    long hwnd;
    int id;
    unsigned int win32_modifiers;
    unsigned int vk;
    unsigned int mask;
    KeyCode code;
    int used;
    int down;
};

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct hotkey hotkeys[MAX_HOTKEYS];
static int grab_failed;
static unsigned int execution_state = 0x80000000u;
/* CapsLock and NumLock must not stop the combination from matching. */
static const unsigned int lock_variants[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
static const unsigned int modifier_masks = ShiftMask | ControlMask | Mod1Mask | Mod4Mask;

static int on_grab_error(Display *d, XErrorEvent *e)
{
    (void)d;
    (void)e;
    grab_failed = 1;
    return 0;
}

/* F1-F24, A-Z and 0-9: the virtual keys whose keysyms follow from a simple rule. */
static KeySym keysym_for(unsigned int vk)
{
    if (vk >= 0x70 && vk <= 0x87)
    {
        return XK_F1 + (vk - 0x70);
    }
    if ((vk >= 0x41 && vk <= 0x5A) || (vk >= 0x30 && vk <= 0x39))
    {
        return vk;
    }
    return NoSymbol;
}

static void post_hotkey(struct hotkey *key)
{
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = key->hwnd;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = key->hwnd;
    event.xclient.data.l[1] = WM_HOTKEY;
    event.xclient.data.l[2] = key->id;
    event.xclient.data.l[3] = (long)((key->vk << 16) | (key->win32_modifiers & 0x000F));
    XSendEvent(display, key->hwnd, False, NoEventMask, &event);
    XFlush(display);
}

static void handle_key(XKeyEvent *event)
{
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        struct hotkey *key = &hotkeys[i];
        if (!key->used || key->code != event->keycode)
        {
            continue;
        }
        /* The modifiers may be let go first, so a release counts whatever they are. */
        if (event->type == KeyRelease)
        {
            key->down = 0;
        }
        else if (key->mask == (event->state & modifier_masks) && (!key->down || !(key->win32_modifiers & MOD_NOREPEAT)))
        {
            key->down = 1;
            post_hotkey(key);
        }
    }
}

static void *listen_for_keys(void *unused)
{
    (void)unused;
    struct pollfd connection = { ConnectionNumber(display), POLLIN, 0 };
    for (;;)
    {
        poll(&connection, 1, 100);
        pthread_mutex_lock(&lock);
        while (XPending(display) > 0)
        {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type == KeyPress || event.type == KeyRelease)
            {
                handle_key(&event.xkey);
            }
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

/* Opens the connection and starts the listening thread once; the caller holds the lock. */
static int connect_display(void)
{
    pthread_t thread;
    if (display != NULL)
    {
        return 1;
    }
    display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        return 0;
    }
    /* Held keys then repeat as presses alone, which MOD_NOREPEAT can tell from a new press. */
    XkbSetDetectableAutoRepeat(display, True, NULL);
    pthread_create(&thread, NULL, listen_for_keys, NULL);
    pthread_detach(thread);
    return 1;
}

static void grab(struct hotkey *key, int on)
{
    Window root = DefaultRootWindow(display);
    for (int i = 0; i < 4; i++)
    {
        if (on)
        {
            XGrabKey(display, key->code, key->mask | lock_variants[i], root, False, GrabModeAsync, GrabModeAsync);
        }
        else
        {
            XUngrabKey(display, key->code, key->mask | lock_variants[i], root);
        }
    }
}

int RegisterHotKey(long hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    int result = 0;
    KeySym symbol = keysym_for(vk);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS && symbol != NoSymbol && connect_display(); i++)
    {
        struct hotkey *key = &hotkeys[i];
        if (key->used)
        {
            continue;
        }
        *key = (struct hotkey){ hwnd, id, modifiers, vk, 0, XKeysymToKeycode(display, symbol), 1, 0 };
        key->mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0)
            | (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0);
        /* A grab that another client holds fails with BadAccess, which arrives through XSync. */
        XSync(display, False);
        grab_failed = 0;
        XErrorHandler previous = XSetErrorHandler(on_grab_error);
        grab(key, 1);
        XSync(display, False);
        XSetErrorHandler(previous);
        if (grab_failed || key->code == 0)
        {
            grab(key, 0);
            key->used = 0;
        }
        result = key->used;
        break;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int UnregisterHotKey(long hwnd, int id)
{
    int result = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
        {
            grab(&hotkeys[i], 0);
            XFlush(display);
            hotkeys[i].used = 0;
            result = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Linux has no such call: the flags are kept and the previous ones returned, never 0. */
unsigned int SetThreadExecutionState(unsigned int flags)
{
    pthread_mutex_lock(&lock);
    unsigned int previous = execution_state;
    execution_state = flags;
    pthread_mutex_unlock(&lock);
    return previous;
}
