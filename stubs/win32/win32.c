/*
 * Stand-in for the Windows API that ElroZo calls (kernel32, Wtsapi32, User32), which Mono does
 * not have. Only the functions that the code calls; mapped by ElroZo.Api.dll.config and
 * ElroZo.Addin.Trim.dll.config. User32 works on the X display named by DISPLAY.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pwd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

/* kernel32: the debug output is standard error, one write a line so that threads' lines stay whole. */

static void WriteLine(const char *text, size_t length)
{
    char *line = malloc(length + 1);
    if (line == NULL) return;
    memcpy(line, text, length);
    line[length] = '\n';
    ssize_t written = write(2, line, length + 1);
    (void)written;
    free(line);
}

void OutputDebugStringW(const uint16_t *message)
{
    if (message == NULL) return;
    size_t count = 0;
    while (message[count]) count++;
    char *text = malloc(count * 3 + 1), *out = text;
    if (text == NULL) return;
    for (; *message; message++) {
        uint32_t c = *message;
        if (c >= 0xD800 && c < 0xDC00 && message[1] >= 0xDC00 && message[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++message - 0xDC00);
        }
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xF0 | (c >> 18));
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    WriteLine(text, (size_t)(out - text));
    free(text);
}

void OutputDebugString(const char *message)
{
    if (message == NULL) return;
    WriteLine(message, strlen(message));
}

void OutputDebugStringA(const char *message)
{
    OutputDebugString(message);
}

/* Wtsapi32: the session of this process. */

enum { WTSSessionId = 4, WTSUserName = 5, WTSClientProtocolType = 16 };

int WTSQuerySessionInformation(void *server, int session, int infoClass, void **buffer, uint32_t *bytes)
{
    *buffer = NULL;
    *bytes = 0;
    if (infoClass == WTSUserName) {
        struct passwd *pw = getpwuid(geteuid());
        const char *name = pw != NULL ? pw->pw_name : getenv("USER");
        if (name == NULL) return 0;
        *buffer = strdup(name);
        *bytes = (uint32_t)strlen(name) + 1;
        return 1;
    }
    if (infoClass == WTSSessionId || infoClass == WTSClientProtocolType) {
        int32_t *value = calloc(1, sizeof(int32_t));
        const char *id = getenv("XDG_SESSION_ID");
        if (infoClass == WTSSessionId && id != NULL) *value = atoi(id);
        *buffer = value;
        *bytes = infoClass == WTSClientProtocolType ? sizeof(uint16_t) : sizeof(int32_t);
        return 1;
    }
    return 0;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* User32: top-level windows of the X display. */

static int IgnoreXError(Display *display, XErrorEvent *event)
{
    return 0;
}

static Display *OpenDisplay(XErrorHandler *previous)
{
    Display *display = XOpenDisplay(NULL);
    if (display != NULL) *previous = XSetErrorHandler(IgnoreXError);
    return display;
}

static void CloseDisplay(Display *display, XErrorHandler previous)
{
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
}

/* The title as UTF-16, without a terminating null; returns its length. */
static int ReadTitle(intptr_t window, uint16_t *text, int capacity)
{
    XErrorHandler previous;
    Display *display = OpenDisplay(&previous);
    if (display == NULL) return 0;
    unsigned char *title = NULL, *data = NULL;
    Atom type;
    int format;
    unsigned long count = 0, after;
    Atom netName = XInternAtom(display, "_NET_WM_NAME", False);
    if (XGetWindowProperty(display, (Window)window, netName, 0, 1024, False, XInternAtom(display, "UTF8_STRING", False),
                           &type, &format, &count, &after, &data) == Success && data != NULL && count > 0) {
        title = (unsigned char *)strdup((char *)data);
    } else {
        char *name = NULL;
        if (XFetchName(display, (Window)window, &name) && name != NULL) {
            title = (unsigned char *)strdup(name);
            XFree(name);
        }
    }
    if (data != NULL) XFree(data);
    int length = 0;
    for (unsigned char *p = title; p != NULL && *p; ) {
        uint32_t c = *p++;
        if (c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (text != NULL && length < capacity) text[length] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            length++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (text != NULL && length < capacity) text[length] = (uint16_t)c;
        length++;
    }
    free(title);
    CloseDisplay(display, previous);
    return length;
}

int EnumWindows(int (*proc)(intptr_t, intptr_t), intptr_t param)
{
    XErrorHandler previous;
    Display *display = OpenDisplay(&previous);
    if (display == NULL) return 0;
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    int ok = XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    CloseDisplay(display, previous);
    if (!ok) return 0;
    for (unsigned int i = 0; i < count; i++) {
        if (!proc((intptr_t)children[i], param)) break;
    }
    if (children != NULL) XFree(children);
    return 1;
}

int GetWindowTextLength(intptr_t window)
{
    return ReadTitle(window, NULL, 0);
}

int GetWindowText(intptr_t window, uint16_t *text, int maxCount)
{
    if (text == NULL || maxCount <= 0) return 0;
    int length = ReadTitle(window, text, maxCount - 1);
    if (length > maxCount - 1) length = maxCount - 1;
    text[length] = 0;
    return length;
}

int IsIconic(intptr_t window)
{
    XErrorHandler previous;
    Display *display = OpenDisplay(&previous);
    if (display == NULL) return 0;
    Atom wmState = XInternAtom(display, "WM_STATE", False), type;
    int format, iconic = 0;
    unsigned long count = 0, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(display, (Window)window, wmState, 0, 2, False, wmState, &type, &format, &count, &after, &data) == Success
        && data != NULL && count > 0) {
        iconic = ((long *)data)[0] == IconicState;
    }
    if (data != NULL) XFree(data);
    CloseDisplay(display, previous);
    return iconic;
}

int ShowWindow(intptr_t window, int command)
{
    XErrorHandler previous;
    Display *display = OpenDisplay(&previous);
    if (display == NULL) return 0;
    XWindowAttributes attributes;
    int visible = XGetWindowAttributes(display, (Window)window, &attributes) && attributes.map_state == IsViewable;
    if (command == 0) {
        XUnmapWindow(display, (Window)window);
    } else {
        XMapRaised(display, (Window)window);
    }
    CloseDisplay(display, previous);
    return visible;
}

int SetForegroundWindow(intptr_t window)
{
    XErrorHandler previous;
    Display *display = OpenDisplay(&previous);
    if (display == NULL) return 0;
    XWindowAttributes attributes;
    int ok = XGetWindowAttributes(display, (Window)window, &attributes) && attributes.map_state == IsViewable;
    if (ok) {
        XRaiseWindow(display, (Window)window);
        XSetInputFocus(display, (Window)window, RevertToParent, CurrentTime);
    }
    CloseDisplay(display, previous);
    return ok;
}
