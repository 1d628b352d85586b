/*
 * Stand-in for Windows' user32.dll SendMessage and PostMessage, with which TortaDex tells DorsaTro
 * what it found. Each message goes to Mono's WinForms over X as a ClientMessage of the type
 * _SWF_PostMessageAtom, whose data.l[0] is the form's window and data.l[1] the message; WinForms
 * then hands it to that form's WndProc. Window 0 (Mono gives Process.MainWindowHandle as 0) means
 * every top-level window of the display, whose form is its first child.
 */
#include <stdint.h>
#include <X11/Xlib.h>

static void post(Display *display, Window target, Window form, uint32_t message, intptr_t wParam, intptr_t lParam)
{
	XEvent event = { 0 };

	event.xclient.type = ClientMessage;
	event.xclient.display = display;
	event.xclient.window = target;
	event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
	event.xclient.format = 32;
	event.xclient.data.l[0] = (long)form;
	event.xclient.data.l[1] = (long)message;
	event.xclient.data.l[2] = (long)wParam;
	event.xclient.data.l[3] = (long)lParam;
	XSendEvent(display, target, False, NoEventMask, &event);
}

static int deliver(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
	Display *display = XOpenDisplay(NULL);
	Window root, parent, *tops = NULL, *children = NULL;
	unsigned int topCount = 0, childCount;

	if (display == NULL)
		return 0;
	if (window != 0) {
		post(display, (Window)window, (Window)window, message, wParam, lParam);
	} else if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &tops, &topCount)) {
		for (unsigned int i = 0; i < topCount; i++) {
			if (XQueryTree(display, tops[i], &root, &parent, &children, &childCount) && childCount > 0)
				post(display, tops[i], children[0], message, wParam, lParam);
			if (children != NULL)
				XFree(children);
			children = NULL;
		}
		if (tops != NULL)
			XFree(tops);
	}
	XCloseDisplay(display);
	return 1;
}

/* Not waited for: the message is posted like PostMessage's. */
intptr_t SendMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
	deliver(window, message, wParam, lParam);
	return 0;
}

intptr_t PostMessage(intptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
	return deliver(window, message, wParam, lParam);
}
