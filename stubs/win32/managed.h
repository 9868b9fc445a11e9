/* Calls from the native stand-ins into their managed half, Engine.StandIn.dll beside the library
 * (stubs/engine), through Mono's embedding API, which the mono executable exports. Each call
 * names a public static method of StandIn.Native and passes the addresses of its arguments;
 * strings travel as pointers, which the managed side reads. An exception thrown there is raised
 * again in the calling managed code. */
#ifndef _GNU_SOURCE
#define _GNU_SOURCE
#endif
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;

static void *mono(const char *name)
{
    return dlsym(RTLD_DEFAULT, name);
}

static void *managed_class(void)
{
    static void *klass, *domain;
    void *current = ((void *(*)(void))mono("mono_domain_get"))();
    if (!klass || domain != current) {
        Dl_info info;
        char path[4096];
        dladdr((void *)managed_class, &info);
        strncpy(path, info.dli_fname, sizeof path - 32);
        path[sizeof path - 32] = 0;
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "Engine.StandIn.dll");
        void *assembly = ((void *(*)(void *, const char *))mono("mono_domain_assembly_open"))(current, path);
        void *image = ((void *(*)(void *))mono("mono_assembly_get_image"))(assembly);
        klass = ((void *(*)(void *, const char *, const char *))mono("mono_class_from_name"))(image, "StandIn", "Native");
        domain = current;
    }
    return klass;
}

static void *managed_call(const char *name, int argc, void **args)
{
    void *method = ((void *(*)(void *, const char *, int))mono("mono_class_get_method_from_name"))(managed_class(), name, argc);
    void *exception = NULL;
    void *result = ((void *(*)(void *, void *, void **, void **))mono("mono_runtime_invoke"))(method, NULL, args, &exception);
    if (exception)
        ((void (*)(void *))mono("mono_raise_exception"))(exception);
    return result;
}

static void *unbox(void *boxed)
{
    return ((void *(*)(void *))mono("mono_object_unbox"))(boxed);
}

/* CALL(Name, &a, &b, ...) runs StandIn.Native.Name(a, b, ...); the R_* forms unbox its result. */
#define CALL(name, ...) ({ void *a_[] = { __VA_ARGS__ }; managed_call(name, sizeof a_ / sizeof *a_, a_); })
#define R_PTR(name, ...) (*(void **)unbox(CALL(name, __VA_ARGS__)))
#define R_INT(name, ...) (*(int32_t *)unbox(CALL(name, __VA_ARGS__)))
#define R_I64(name, ...) (*(int64_t *)unbox(CALL(name, __VA_ARGS__)))
#define R_DBL(name, ...) (*(double *)unbox(CALL(name, __VA_ARGS__)))
#define R_BOOL(name, ...) (*(uint8_t *)unbox(CALL(name, __VA_ARGS__)) != 0)
