/* Stand-in for advapi32.dll under Mono, which Linux lacks. Mono loads this as libadvapi32.so
 * for GameKeyGuard's six Reg* P/Invokes; each call is handed, arguments as they come, to the
 * static class Advapi32Bridge in Advapi32Bridge.dll beside this library, which works on Mono's
 * own Microsoft.Win32.Registry, so GameKeyGuard's native and managed halves see one HKCU.
 * The mono_* functions are exported by the mono process that loads this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

typedef struct MonoThing MonoThing;
extern MonoThing *mono_domain_get(void);
extern MonoThing *mono_domain_assembly_open(MonoThing *domain, const char *name);
extern MonoThing *mono_assembly_get_image(MonoThing *assembly);
extern MonoThing *mono_class_from_name(MonoThing *image, const char *name_space, const char *name);
extern MonoThing *mono_class_get_method_from_name(MonoThing *klass, const char *name, int param_count);
extern MonoThing *mono_runtime_invoke(MonoThing *method, void *obj, void **params, MonoThing **exc);
extern void *mono_object_unbox(MonoThing *obj);

#define ERROR_INVALID_FUNCTION 1

/* Calls Advapi32Bridge.<name> in the calling domain; each args entry points at one argument. */
static int call(const char *name, void **args, int count)
{
    Dl_info self;
    char path[4096];
    if (!dladdr((void *)call, &self) || !self.dli_fname) return ERROR_INVALID_FUNCTION;
    snprintf(path, sizeof path, "%s", self.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "Advapi32Bridge.dll");

    MonoThing *assembly = mono_domain_assembly_open(mono_domain_get(), path);
    if (!assembly) return ERROR_INVALID_FUNCTION;
    MonoThing *klass = mono_class_from_name(mono_assembly_get_image(assembly), "", "Advapi32Bridge");
    MonoThing *method = klass ? mono_class_get_method_from_name(klass, name, count) : NULL;
    if (!method) return ERROR_INVALID_FUNCTION;
    MonoThing *exc = NULL;
    MonoThing *ret = mono_runtime_invoke(method, NULL, args, &exc);
    if (exc || !ret) return ERROR_INVALID_FUNCTION;
    return *(int *)mono_object_unbox(ret);
}

int RegOpenKeyExW(void *hKey, const void *subKey, int options, int samDesired, void **result)
{
    void *args[] = { &hKey, &subKey, &samDesired, &result };
    return call("RegOpenKeyExW", args, 4);
}

int RegCreateKeyExW(void *hKey, const void *subKey, int reserved, const void *cls, int options,
                    int samDesired, void *secAttr, void **result, int *disp)
{
    void *args[] = { &hKey, &subKey, &result, &disp };
    return call("RegCreateKeyExW", args, 4);
}

int RegQueryValueExW(void *hKey, const void *name, void *reserved, int *type, void *data, int *cbData)
{
    void *args[] = { &hKey, &name, &type, &data, &cbData };
    return call("RegQueryValueExW", args, 5);
}

int RegSetValueExW(void *hKey, const void *name, int reserved, int type, const void *data, int cbData)
{
    void *args[] = { &hKey, &name, &type, &data, &cbData };
    return call("RegSetValueExW", args, 5);
}

int RegDeleteValueW(void *hKey, const void *name)
{
    void *args[] = { &hKey, &name };
    return call("RegDeleteValueW", args, 2);
}

int RegCloseKey(void *hKey)
{
    void *args[] = { &hKey };
    return call("RegCloseKey", args, 1);
}
