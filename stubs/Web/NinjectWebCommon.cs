// Stand-in for the Ninject.Web.Common package (not served) and the MVC dependency resolver of Ninject.Web.Mvc:
// the Bootstrapper and the three HTTP modules App_Start/NinjectWebCommon.cs names. Initialize builds the kernel and
// hands it to MVC as its dependency resolver, so controllers get their constructor arguments from the kernel.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using Ninject.Activation.Caching;

namespace Ninject.Web.Common
{
    public class Bootstrapper
    {
        private static IKernel kernelInstance;

        public IKernel Kernel
        {
            get { return kernelInstance; }
        }

        public void Initialize(Func<IKernel> createKernelCallback)
        {
            kernelInstance = createKernelCallback();
            DependencyResolver.SetResolver(new NinjectDependencyResolver(kernelInstance));
        }

        public void ShutDown()
        {
            if (kernelInstance != null)
            {
                kernelInstance.Dispose();
                kernelInstance = null;
            }
        }
    }

    public class NinjectDependencyResolver : IDependencyResolver
    {
        private readonly IKernel kernel;

        public NinjectDependencyResolver(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public object GetService(Type serviceType)
        {
            return kernel.TryGet(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return kernel.GetAll(serviceType);
        }
    }

    /// <summary>Releases what the kernel keeps for a request when the request ends.</summary>
    public class OnePerRequestHttpModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.EndRequest += (s, e) =>
            {
                var kernel = new Bootstrapper().Kernel;
                if (kernel != null)
                    kernel.Components.Get<ICache>().Clear(HttpContext.Current);
            };
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Starts every IHttpModule bound in the kernel for each application instance.</summary>
    public class NinjectHttpModule : IHttpModule
    {
        private readonly List<IHttpModule> modules = new List<IHttpModule>();

        public void Init(HttpApplication application)
        {
            foreach (IHttpModule module in new Bootstrapper().Kernel.GetAll<IHttpModule>())
            {
                module.Init(application);
                modules.Add(module);
            }
        }

        public void Dispose()
        {
            foreach (var module in modules)
                module.Dispose();
        }
    }

    /// <summary>Injects the kernel's bindings into the application instance (Global.asax's class).</summary>
    public class HttpApplicationInitializationHttpModule : IHttpModule
    {
        private readonly Func<IKernel> lazyKernel;

        public HttpApplicationInitializationHttpModule(Func<IKernel> lazyKernel)
        {
            this.lazyKernel = lazyKernel;
        }

        public void Init(HttpApplication application)
        {
            lazyKernel().Inject(application);
        }

        public void Dispose()
        {
        }
    }
}
