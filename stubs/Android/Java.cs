// Stand-in for the Java side of Xamarin.Android: JNI (Android.Runtime) and java.lang objects.
// JNIEnv keeps a table of handles (classes, method ids, strings, objects); a static call on the
// AppMetrica class prints "appmetrica: method(args)" in place of the library in the APK.
// FindClass hands out a global reference that lives until DeleteGlobalRef; as on ART, at most
// 51200 live at once, and one more is refused.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Runtime
{
    public interface IJavaObject
    {
        IntPtr Handle { get; }
    }

    public struct JValue
    {
        internal readonly IntPtr Handle;

        public JValue(IntPtr handle) { Handle = handle; }

        public JValue(IJavaObject value) { Handle = value.Handle; }
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    public static class JNIEnv
    {
        const string AppMetricaClass = "io/appmetrica/analytics/AppMetrica";

        class JavaClass { public string Name; }
        class JavaMethod { public JavaClass Class; public string Name; public string Signature; }
        class JavaObject { public string ClassName; }

        static readonly List<object> handles = new List<object> { null };

        /// <summary>
        /// Method ids stay the same for the life of the process, as in a JVM.
        /// </summary>
        static readonly Dictionary<string, IntPtr> ids = new Dictionary<string, IntPtr>();

        static IntPtr Id(string key, Func<object> create)
        {
            lock (handles)
            {
                if (!ids.TryGetValue(key, out IntPtr id))
                    ids[key] = id = Add(create());
                return id;
            }
        }

        static IntPtr Add(object value)
        {
            lock (handles)
            {
                handles.Add(value);
                return (IntPtr)(handles.Count - 1);
            }
        }

        static T Get<T>(IntPtr handle) where T : class
        {
            lock (handles)
            {
                return handles[(int)handle] as T;
            }
        }

        internal static IntPtr NewObject(string className) => Add(new JavaObject { ClassName = className });

        const int GlobalRefLimit = 51200;
        static int globalRefs;

        public static IntPtr FindClass(string classname)
        {
            lock (handles)
            {
                if (globalRefs == GlobalRefLimit)
                    throw new InvalidOperationException("JNI ERROR (app bug): global reference table overflow (max=" + GlobalRefLimit + ")");
                globalRefs++;
                return Add(new JavaClass { Name = classname });
            }
        }

        public static void DeleteGlobalRef(IntPtr handle)
        {
            lock (handles)
            {
                if (handles[(int)handle] != null)
                    globalRefs--;
                DeleteLocalRef(handle);
            }
        }

        public static IntPtr GetStaticMethodID(IntPtr jclass, string name, string sig) => GetMethodID(jclass, name, sig);

        public static IntPtr GetMethodID(IntPtr jclass, string name, string sig)
        {
            JavaClass owner = Get<JavaClass>(jclass);
            return Id(owner.Name + "." + name + sig, () => new JavaMethod { Class = owner, Name = name, Signature = sig });
        }

        public static IntPtr NewString(string text) => Add(text);

        public static void DeleteLocalRef(IntPtr handle)
        {
            lock (handles)
            {
                handles[(int)handle] = null;
            }
        }

        public static void CallStaticVoidMethod(IntPtr jclass, IntPtr jmethod, params JValue[] parms) => Call(jmethod, parms);

        public static IntPtr CallStaticObjectMethod(IntPtr jclass, IntPtr jmethod, params JValue[] parms) => Call(jmethod, parms);

        public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod, params JValue[] parms) => Call(jmethod, parms);

        /// <summary>
        /// The result is a new object of the class that the method's signature returns ("V": none).
        /// </summary>
        static IntPtr Call(IntPtr jmethod, JValue[] parms)
        {
            JavaMethod method = Get<JavaMethod>(jmethod);
            if (method.Class.Name == AppMetricaClass)
            {
                Console.WriteLine("appmetrica: " + method.Name + "(" + string.Join(", ", parms.Select(p => Describe(p.Handle))) + ")");
            }
            string returns = method.Signature.Substring(method.Signature.IndexOf(')') + 1);
            return returns.StartsWith("L") ? NewObject(returns.Substring(1, returns.Length - 2)) : IntPtr.Zero;
        }

        static string Describe(IntPtr handle)
        {
            object value = Get<object>(handle);
            return value is JavaObject o ? o.ClassName.Replace('/', '.') : value?.ToString() ?? "null";
        }
    }
}

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
        public IntPtr Handle { get; }

        protected Object(IntPtr handle) { Handle = handle; }

        protected Object(string className) : this(Android.Runtime.JNIEnv.NewObject(className)) { }
    }

    public sealed class String : Object
    {
        public String(string value) : base(Android.Runtime.JNIEnv.NewString(value)) { }
    }
}
