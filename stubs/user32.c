/* Stand-in for Windows' user32 input functions (low-level hooks and SendInput)
 * on X11 for running FennoNix under Mono, using Xlib, XTest and XRecord.
 * Hook procs run on a background thread fed by XRecord. */
#define _POSIX_C_SOURCE 200809L
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>

typedef intptr_t (*HOOKPROC)(int nCode, uintptr_t wParam, intptr_t lParam);
typedef struct { int x, y; } POINT;
typedef struct { POINT pt; unsigned mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { unsigned vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int dx, dy; unsigned mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { unsigned short wVk, wScan; unsigned dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { unsigned type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

enum { P_MOVE = 1, P_BUTTON, P_KEY };	/* kinds of events we made */
#define NRING 32
#define MAXAGE 1000	/* ms an event we made may take to come back */

/* Virtual keys besides letters and digits; keysym -> vk takes the first. */
static const struct { unsigned long vk, ks; } keys[] = {
	{0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA0, XK_Shift_L},
	{0xA1, XK_Shift_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0x0D, XK_Return},
	{0x20, XK_space}, {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x1B, XK_Escape},
	{0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down},
	{0x11, XK_Control_L}, {0x10, XK_Shift_L}, {0x12, XK_Alt_L},
};

static Display *rec, *ctl;	/* XRecord data; control */
static Window root;
static HOOKPROC volatile procs[2];	/* keyboard (13), mouse (14) */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static struct { int kind, a, b; long t; } ring[NRING];
static int head, lx, ly;	/* ring head, last-known pointer position */
static volatile int started;	/* recording is on */
static XRecordContext ctx;
static pthread_t rth;	/* the recording thread, while any hook is set */

/* Remember an event we are about to make (add), or consume a match for one. */
static int pend(int kind, int a, int b, int add)
{
	struct timespec ts;
	int i, hit = 0;
	long t;

	clock_gettime(CLOCK_MONOTONIC, &ts);
	t = ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
	pthread_mutex_lock(&mu);
	if (add) {
		ring[head].kind = kind, ring[head].a = a, ring[head].b = b, ring[head].t = t;
		head = (head + 1) % NRING;
	}
	for (i = 0; i < NRING && !add && !hit; i++)
		if (ring[i].kind == kind && ring[i].a == a && ring[i].b == b && t - ring[i].t < MAXAGE)
			ring[i].kind = 0, hit = 1;
	pthread_mutex_unlock(&mu);
	return hit;
}

/* Virtual key -> keysym (tosym) or keysym -> virtual key; 0 if none. */
static unsigned long map(unsigned long v, int tosym)
{
	size_t i;

	if (tosym ? v >= 'A' && v <= 'Z' : v >= XK_a && v <= XK_z)
		return tosym ? v + 0x20 : v - 0x20;
	if (v >= '0' && v <= '9')
		return v;
	for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
		if ((tosym ? keys[i].vk : keys[i].ks) == v)
			return tosym ? keys[i].ks : keys[i].vk;
	return 0;
}

static void on_mouse(int type, int det, int x, int y, unsigned t)
{
	static const unsigned down[] = {0, 0x201, 0x207, 0x204};
	MSLLHOOKSTRUCT m = {{x, y}, 0, 0, t, 0};
	unsigned msg, up = type == ButtonRelease;
	int inj, undo;
	HOOKPROC p = procs[1];

	if (type == MotionNotify)
		msg = 0x200;
	else if (det >= 1 && det <= 3)
		msg = down[det] + up;
	else if ((det == 4 || det == 5) && !up)
		msg = 0x20A, m.mouseData = (unsigned)(short)(det == 4 ? 120 : -120) << 16;
	else if (det == 8 || det == 9)
		msg = 0x20B + up, m.mouseData = (unsigned)(det - 7) << 16;
	else
		return;
	inj = type == MotionNotify ? pend(P_MOVE, x, y, 0) : pend(P_BUTTON, det, !up, 0);
	m.flags = inj;	/* LLMHF_INJECTED */
	undo = p && p(0, msg, (intptr_t)&m) && !inj;
	if (type != MotionNotify)
		return;
	pthread_mutex_lock(&mu);
	if (undo)
		x = lx, y = ly;
	else
		lx = x, ly = y;
	pthread_mutex_unlock(&mu);
	if (undo) {	/* swallowed: put the pointer back */
		pend(P_MOVE, x, y, 1);
		XWarpPointer(ctl, None, root, 0, 0, 0, 0, x, y);
		XFlush(ctl);
	}
}

static void on_key(int type, int kc, unsigned t)
{
	int down = type == KeyPress, inj = pend(P_KEY, kc, down, 0);
	unsigned vk = map(XkbKeycodeToKeysym(ctl, kc, 0, 0), 0);
	KBDLLHOOKSTRUCT k = {vk, kc - 8, (inj ? 0x10 : 0) | (down ? 0 : 0x80), t, 0};
	HOOKPROC p = procs[0];

	if (vk && p)
		p(0, down ? 0x100 : 0x101, (intptr_t)&k);
}

static void record_cb(XPointer arg, XRecordInterceptData *d)
{
	xEvent *e = (xEvent *)d->data;
	int type = d->category == XRecordFromServer ? e->u.u.type & 0x7f : 0;

	started |= d->category == XRecordStartOfData;
	if (type == KeyPress || type == KeyRelease)
		on_key(type, e->u.u.detail, e->u.keyButtonPointer.time);
	else if (type >= ButtonPress && type <= MotionNotify)
		on_mouse(type, e->u.u.detail, e->u.keyButtonPointer.rootX,
			 e->u.keyButtonPointer.rootY, e->u.keyButtonPointer.time);
	XRecordFreeData(d);
}

static void *record_thread(void *arg)
{
	XRecordEnableContext(rec, ctx, record_cb, NULL);
	return NULL;
}

/* The server passes recorded data on only when it flushes some client's
 * output, so a round trip now and then fetches what it holds back. */
static void *nudge_thread(void *arg)
{
	struct timespec ts = {0, 10000000};

	for (;;) {
		nanosleep(&ts, NULL);
		XSync(ctl, False);
	}
	return NULL;
}

static void start(void)
{
	XRecordClientSpec all = XRecordAllClients;
	XRecordRange *r;
	Window w;
	int i;
	unsigned u;
	pthread_t th;

	XInitThreads();
	if (!(rec = XOpenDisplay(NULL)) || !(ctl = XOpenDisplay(NULL)))
		return;
	root = DefaultRootWindow(ctl);
	XQueryPointer(ctl, root, &w, &w, &lx, &ly, &i, &i, &u);
	if ((r = XRecordAllocRange())) {	/* ctx stays 0 without RECORD */
		r->device_events.first = KeyPress;
		r->device_events.last = MotionNotify;
		ctx = XRecordCreateContext(ctl, 0, &all, 1, &r, 1);
		XFree(r);
		XSync(ctl, False);
	}
	if (!ctx || pthread_create(&th, NULL, nudge_thread, NULL))
		ctl = NULL;
}

void *SetWindowsHookEx(int idHook, HOOKPROC proc, void *hmod, unsigned int threadId)
{
	struct timespec ms = {0, 1000000};
	int i;

	pthread_once(&once, start);
	if (!ctl || (idHook != 13 && idHook != 14))
		return NULL;
	if (!procs[0] && !procs[1]) {	/* first hook: start recording */
		started = 0;
		if (pthread_create(&rth, NULL, record_thread, NULL))
			return NULL;
		for (i = 0; !started && i < 1000; i++)	/* hooks work on return */
			nanosleep(&ms, NULL);
	}
	procs[idHook - 13] = proc;
	return (void *)(intptr_t)idHook;
}

intptr_t CallNextHookEx(void *hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
	return 0;
}

int UnhookWindowsHookEx(void *hhk)
{
	intptr_t id = (intptr_t)hhk;
	if (id != 13 && id != 14)
		return 0;
	procs[id - 13] = NULL;
	if (!procs[0] && !procs[1]) {	/* last hook: end the thread, which Mono waits for at exit */
		XRecordDisableContext(ctl, ctx);
		XSync(ctl, False);
		pthread_join(rth, NULL);
	}
	return 1;
}

static void button(int b, int down)
{
	pend(P_BUTTON, b, down, 1);
	XTestFakeButtonEvent(ctl, b, down, 0);
}

static void send_mouse(const MOUSEINPUT *m)
{
	static const unsigned bf[] = {0x2, 1, 1, 0x4, 1, 0, 0x8, 3, 1, 0x10, 3, 0, 0x20, 2, 1, 0x40, 2, 0};
	int scr = DefaultScreen(ctl), w = DisplayWidth(ctl, scr), h = DisplayHeight(ctl, scr);
	int x = m->dx, y = m->dy, d = (int)m->mouseData, n;
	unsigned f = m->dwFlags, i;

	if (f & 0x1) {	/* MOUSEEVENTF_MOVE, always ABSOLUTE here */
		x = (int)((x * (int64_t)(w - 1) + 32767) / 65535);
		y = (int)((y * (int64_t)(h - 1) + 32767) / 65535);
		pthread_mutex_lock(&mu);
		lx = x, ly = y;
		pthread_mutex_unlock(&mu);
		pend(P_MOVE, x, y, 1);
		XTestFakeMotionEvent(ctl, scr, x, y, 0);
	}
	for (i = 0; i < sizeof bf / sizeof bf[0]; i += 3)
		if (f & bf[i])
			button(bf[i + 1], bf[i + 2]);
	if (f & 0x80)
		button(d == 2 ? 9 : 8, 1);
	if (f & 0x100)
		button(d == 2 ? 9 : 8, 0);
	for (n = abs(d) / 120 + (abs(d) < 120); (f & 0x800) && d && n > 0; n--)
		button(d > 0 ? 4 : 5, 1), button(d > 0 ? 4 : 5, 0);
}

unsigned int SendInput(unsigned int n, INPUT *inputs, int cbSize)
{
	unsigned i;

	pthread_once(&once, start);
	if (!ctl || cbSize != (int)sizeof(INPUT))
		return 0;
	for (i = 0; i < n; i++) {
		const KEYBDINPUT *k = &inputs[i].u.ki;
		KeySym ks = inputs[i].type == 1 ? map(k->wVk, 1) : 0;
		int kc = ks ? XKeysymToKeycode(ctl, ks) : 0, down = !(k->dwFlags & 0x2);

		if (inputs[i].type == 0)
			send_mouse(&inputs[i].u.mi);
		else if (kc) {
			pend(P_KEY, kc, down, 1);
			XTestFakeKeyEvent(ctl, kc, down, 0);
		}
	}
	XFlush(ctl);
	return n;
}
