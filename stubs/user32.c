/* Stand-in for the Windows user32.dll calls ClientGuard makes: the top-level windows of the X display
 * named in DISPLAY, the process that owns each (_NET_WM_PID) and its title in UTF-16. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>

typedef int (*EnumWindow)(Window handle, void *unused);

static Display *Open(void) {
  static Display *display;
  if (!display) { display = XOpenDisplay(NULL); }
  return display;
}

int EnumWindows(EnumWindow callback, void *unused) {
  Display *display = Open();
  Window root, parent, *children;
  unsigned count;
  if (!display || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) { return 0; }
  for (unsigned i = 0; i < count && callback(children[i], unused); i++) { }
  if (children) { XFree(children); }
  return 1;
}

uint32_t GetWindowThreadProcessId(Window handle, uint32_t *pid) {
  Display *display = Open();
  Atom type;
  int format;
  unsigned long count, left;
  unsigned char *value = NULL;
  *pid = 0;
  if (display && XGetWindowProperty(display, handle, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
      XA_CARDINAL, &type, &format, &count, &left, &value) == Success && value && count == 1) {
    *pid = (uint32_t)*(unsigned long *)value;
  }
  if (value) { XFree(value); }
  return *pid;
}

int GetWindowTextW(Window handle, uint16_t *text, int length) {
  Display *display = Open();
  XTextProperty name;
  char **list;
  int count, written = 0;
  if (length < 1 || !display || !XGetWMName(display, handle, &name)) { return 0; }
  if (Xutf8TextPropertyToTextList(display, &name, &list, &count) >= Success && count > 0) {
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    char *in = list[0], *out = (char *)text;
    size_t inLeft = strlen(in), outLeft = (size_t)(length - 1) * 2;
    iconv(utf16, &in, &inLeft, &out, &outLeft);
    iconv_close(utf16);
    written = (int)((out - (char *)text) / 2);
    XFreeStringList(list);
  }
  XFree(name.value);
  text[written] = 0;
  return written;
}
