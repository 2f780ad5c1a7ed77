using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The program listens on fixed ports and keeps one model per process (SimpleIoc.Default):
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Connect2.Tests.TestSetup", "Connect2.Tests")]

namespace Connect2.Tests
{
    /// <summary>
    /// Test harness only: xunit's own framework, with two settings made before any test runs.
    /// Mono's ResourceManager reads all of Connect2.exe's assembly attributes, and its ThemeInfo
    /// (WPF, for Themes/Generic.xaml on Windows) names PresentationFramework, which Mono lacks:
    /// every string-resource lookup would throw. This answers that name with an in-memory
    /// assembly that holds just the two types the attribute needs, so the list can be read, and
    /// an Application whose Current is null, as it is when no WPF application runs (view models
    /// read the App's launch options through it).
    /// </summary>
    public class TestSetup : XunitTestFramework
    {
        private static readonly Lazy<Assembly> ThemeInfoOnly = new Lazy<Assembly>(() =>
        {
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework") { Version = new Version(4, 0, 0, 0) }, AssemblyBuilderAccess.Run);
            var module = assembly.DefineDynamicModule("PresentationFramework");
            var location = module.DefineEnum("System.Windows.ResourceDictionaryLocation", TypeAttributes.Public, typeof(int));
            location.DefineLiteral("None", 0);
            location.DefineLiteral("SourceAssembly", 1);
            location.DefineLiteral("ExternalAssembly", 2);
            var locationType = location.CreateType();
            var attribute = module.DefineType("System.Windows.ThemeInfoAttribute", TypeAttributes.Public | TypeAttributes.Sealed, typeof(Attribute));
            var constructor = attribute.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { locationType, locationType });
            var il = constructor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null));
            il.Emit(OpCodes.Ret);
            attribute.CreateType();
            var application = module.DefineType("System.Windows.Application", TypeAttributes.Public);
            application.DefineDefaultConstructor(MethodAttributes.Public);
            var current = application.DefineMethod("get_Current", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName, application, Type.EmptyTypes);
            il = current.GetILGenerator();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ret);
            application.DefineProperty("Current", PropertyAttributes.None, application, null).SetGetMethod(current);
            application.CreateType();
            return assembly;
        });

        public TestSetup(IMessageSink messageSink)
            : base(messageSink)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == "PresentationFramework" ? ThemeInfoOnly.Value : null;

            // Each connection keeps pool threads blocked in its workers (one for good: its
            // SendFilesManager never ends), and the tests make dozens in a minute; Mono adds pool
            // threads beyond the minimum only about twice a second, so later connections, timers
            // and callbacks would wait seconds for a thread.
            ThreadPool.SetMinThreads(100, 100);
        }
    }
}
