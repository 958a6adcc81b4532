// Stand-in for the WebActivatorEx package (not served): the two assembly attributes App_Start/NinjectWebCommon.cs uses,
// and what calls their methods: ASP.NET's pre-start hook runs every PreApplicationStartMethod named in the site's
// assemblies, and every ApplicationShutdownMethod runs when the application's domain unloads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;

[assembly: System.Web.PreApplicationStartMethod(typeof(WebActivatorEx.ActivationManager), "Run")]

namespace WebActivatorEx
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : Attribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; private set; }
        public string MethodName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ApplicationShutdownMethodAttribute : Attribute
    {
        public ApplicationShutdownMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; private set; }
        public string MethodName { get; private set; }
    }

    public static class ActivationManager
    {
        public static void Run()
        {
            var assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToList();
            // These pre-start methods run in the order the assemblies and their attributes are
            // found, since this stub's attributes have no Order property; WebActivatorEx's
            // attributes take an Order and run their methods sorted by it.
            foreach (var a in assemblies.SelectMany(x => x.GetCustomAttributes(typeof(PreApplicationStartMethodAttribute), false)).Cast<PreApplicationStartMethodAttribute>())
                Invoke(a.Type, a.MethodName);

            var shutdown = assemblies.SelectMany(x => x.GetCustomAttributes(typeof(ApplicationShutdownMethodAttribute), false)).Cast<ApplicationShutdownMethodAttribute>().ToList();
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                foreach (var a in shutdown)
                    Invoke(a.Type, a.MethodName);
            };
        }

        private static void Invoke(Type type, string methodName)
        {
            type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }
    }
}
