/* Stand-in for user32.dll, which Mono on Linux does not have: only the entry points that the
   WebView2 control (BeginPaint, EndPaint on every WM_PAINT) and VelmelioWindow.MoveOrResize
   (ReleaseCapture, SendMessage) call. GetDpiForSystem and SetProcessDpiAwarenessContext stay
   missing, which the program already takes as a system at 96 DPI.
   BeginPaint and EndPaint draw nothing but validate the update region, as they do on Windows:
   under Mono a WM_PAINT that leaves its region invalid comes back at once, forever, and starves
   the message loop. They do it through Mono's own paint start and end (XplatUI.PaintEventStart
   and PaintEventEnd), called with Mono's embedding API, which the mono program exports.
   Capture and SendMessage succeed and do nothing: the window manager's move and size loop is not
   rebuilt here. */
#include <stdint.h>

typedef struct MonoObject MonoObject;
extern void *mono_domain_get(void);
extern void *mono_image_loaded(const char *name);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_class_get_field_from_name(void *klass, const char *name);
extern MonoObject *mono_object_new(void *domain, void *klass);
extern void *mono_object_unbox(MonoObject *object);
extern void mono_field_set_value(MonoObject *object, void *field, void *value);
extern MonoObject *mono_runtime_invoke(void *method, void *object, void **params, MonoObject **exception);
extern uint32_t mono_gchandle_new(MonoObject *object, int pinned);
extern MonoObject *mono_gchandle_get_target(uint32_t handle);
extern void mono_gchandle_free(uint32_t handle);

/* The head of PAINTSTRUCT: hdc carries the handle of Mono's PaintEventArgs to EndPaint. */
typedef struct { intptr_t hdc; } PaintStruct;

/* Calls XplatUI's PaintEventStart (pevent NULL) or PaintEventEnd for the client area of window. */
static MonoObject *paint_event(const char *name, intptr_t window, MonoObject *pevent)
{
    static void *xplatui, *message_class;
    if (!xplatui) {
        void *image = mono_image_loaded("System.Windows.Forms");
        xplatui = mono_class_from_name(image, "System.Windows.Forms", "XplatUI");
        message_class = mono_class_from_name(image, "System.Windows.Forms", "Message");
    }
    MonoObject *message = mono_object_new(mono_domain_get(), message_class);
    int paint = 15, client = 1;
    mono_field_set_value(message, mono_class_get_field_from_name(message_class, "hwnd"), &window);
    mono_field_set_value(message, mono_class_get_field_from_name(message_class, "msg"), &paint);
    void *params[] = { mono_object_unbox(message), &window, &client, pevent };
    MonoObject *exception = 0;
    MonoObject *result = mono_runtime_invoke(mono_class_get_method_from_name(xplatui, name, pevent ? 4 : 3), 0, params, &exception);
    return exception ? 0 : result;
}

intptr_t BeginPaint(intptr_t window, PaintStruct *paint)
{
    MonoObject *pevent = paint_event("PaintEventStart", window, 0);
    paint->hdc = pevent ? (intptr_t)mono_gchandle_new(pevent, 0) : 0;
    return paint->hdc;
}

int EndPaint(intptr_t window, const PaintStruct *paint)
{
    if (!paint->hdc) return 1;
    paint_event("PaintEventEnd", window, mono_gchandle_get_target((uint32_t)paint->hdc));
    mono_gchandle_free((uint32_t)paint->hdc);
    return 1;
}

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}
