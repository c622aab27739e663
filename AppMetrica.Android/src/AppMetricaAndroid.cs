/*
 * Drives the AppMetrica Java SDK through raw JNI: each method looks up Java classes and method IDs
 * by name and JNI signature, packs arguments into JValue arrays, and invokes the method. Ini
 * builds a config from the key and activates the SDK with the application context. The reporting
 * methods call static methods on the AppMetrica class, looking the class up themselves and
 * releasing it afterwards.
 */
namespace AppMetrica.Android;

using global::Android.Runtime;
using System;

public class AppMetricaAndroid : Books.AppMetrica.IAppMetrica
{
    /// <summary>
    /// The caller supplies the class handle and keeps ownership of it. The Java string created here
    /// is deleted in finally, so it is released even when the call throws.
    /// </summary>
    public static void SetUserProfileID(String p0, IntPtr yandexMetricaClass)
    {
        // The signature (Ljava/lang/String;)V means one String argument and a void return.
        IntPtr methodID_SetUserProfileID = JNIEnv.GetStaticMethodID(yandexMetricaClass, "setUserProfileID", "(Ljava/lang/String;)V");
        IntPtr p0_ = JNIEnv.NewString(p0);
        try
        {

            JValue[] __args = new JValue[1];
            __args[0] = new JValue(p0_);
            JNIEnv.CallStaticVoidMethod(yandexMetricaClass, methodID_SetUserProfileID, __args);
        }
        finally
        {
            JNIEnv.DeleteLocalRef(p0_);
        }

    }

    public void Ini(string key)
    {
        var appMetricaConfig = JNIEnv.FindClass("io/appmetrica/analytics/AppMetricaConfig");
        // The $ names the Builder class nested inside AppMetricaConfig.
        var appMetricaBuilder = JNIEnv.FindClass("io/appmetrica/analytics/AppMetricaConfig$Builder");

        // If the config class or the factory method is not found, the method returns without
        // activating anything.
        if (appMetricaConfig != IntPtr.Zero)
        {
            var newConfigBuilder = JNIEnv.GetStaticMethodID(appMetricaConfig, "newConfigBuilder", "(Ljava/lang/String;)Lio/appmetrica/analytics/AppMetricaConfig$Builder;");
            if (newConfigBuilder != IntPtr.Zero)
            {
                var javaString = new Java.Lang.String(key);
                var keyValue = new JValue(javaString.Handle);
                var configBuilder = JNIEnv.CallStaticObjectMethod(appMetricaConfig, newConfigBuilder, keyValue);

                // build is an instance method, so it is looked up with GetMethodID and called on
                // the builder object rather than on the class.
                var buildConfig = JNIEnv.GetMethodID(appMetricaBuilder, "build", "()Lio/appmetrica/analytics/AppMetricaConfig;");
                var config = JNIEnv.CallObjectMethod(configBuilder, buildConfig);

                var appMetrika = JNIEnv.FindClass("io/appmetrica/analytics/AppMetrica");
                var appMetrikaMethod = JNIEnv.GetStaticMethodID(appMetrika, "activate", "(Landroid/content/Context;Lio/appmetrica/analytics/AppMetricaConfig;)V");

                // The argument order must match the activate signature: Context first, then the
                // config.
                var appMetrikaActivation = new JValue[] { new JValue(global::Android.App.Application.Context.Handle), new JValue(config) };
                JNIEnv.CallStaticVoidMethod(appMetrika, appMetrikaMethod, appMetrikaActivation);
            }
        }
    }


    public void SetUserProfileID(String userID)
    {
        var appMetricaClass = JNIEnv.FindClass("io/appmetrica/analytics/AppMetrica");
        SetUserProfileID(userID, appMetricaClass);
        // FindClass gives a global reference; each call releases its own.
        JNIEnv.DeleteGlobalRef(appMetricaClass);

    }

    public void ReportEvent(string message, string userID) {
        var appMetricaClass = JNIEnv.FindClass("io/appmetrica/analytics/AppMetrica");
        // The profile ID is set on the same class handle before the event is sent.
        SetUserProfileID(userID, appMetricaClass);

        var methodReportEvent = JNIEnv.GetStaticMethodID(appMetricaClass, "reportEvent", "(Ljava/lang/String;Ljava/lang/String;)V");

        var __args = new JValue[2];
        __args[0] = new JValue(new Java.Lang.String(message));
        // The literal "{}" fills reportEvent's second String parameter.
        __args[1] = new JValue(new Java.Lang.String("{}"));

        JNIEnv.CallStaticVoidMethod(appMetricaClass, methodReportEvent, __args);
        JNIEnv.DeleteGlobalRef(appMetricaClass);
    }

    /// <summary>
    /// Same as the overload above, except that no profile ID is set first.
    /// </summary>
    public void ReportEvent(string message)
    {
        var appMetricaClass = JNIEnv.FindClass("io/appmetrica/analytics/AppMetrica");

        var methodReportEvent = JNIEnv.GetStaticMethodID(appMetricaClass, "reportEvent", "(Ljava/lang/String;Ljava/lang/String;)V");

        var __args = new JValue[2];
        __args[0] = new JValue(new Java.Lang.String(message));
        __args[1] = new JValue(new Java.Lang.String("{}"));

        JNIEnv.CallStaticVoidMethod(appMetricaClass, methodReportEvent, __args);
        JNIEnv.DeleteGlobalRef(appMetricaClass);
    }
}
