// Stand-in for Ninject (the dependency-injection library), which no registry here serves.
// Only what the licensing code calls: modules with Bind<T>().To<U>()/ToConstant(v).InSingletonScope().Named(n),
// [Inject] constructors (non-public too with NinjectSettings.InjectNonPublic), StandardKernel(settings, modules).Get<T>().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Modules;

namespace Ninject
{
    [AttributeUsage(AttributeTargets.Constructor)]
    public class InjectAttribute : Attribute
    {
    }

    public class NinjectSettings
    {
        public bool InjectNonPublic { get; set; }
    }

    public class StandardKernel
    {
        private readonly NinjectSettings settings;
        private readonly List<Binding> bindings = new List<Binding>();
        private readonly object syncRoot = new object();

        public StandardKernel(NinjectSettings settings, params NinjectModule[] modules)
        {
            this.settings = settings ?? new NinjectSettings();
            foreach (NinjectModule module in modules)
            {
                module.OnLoad(this);
            }
        }

        internal void AddBinding(Binding binding)
        {
            bindings.Add(binding);
        }

        public T Get<T>()
        {
            lock (syncRoot)
            {
                return (T)Resolve(typeof(T), new Stack<Type>());
            }
        }

        private object Resolve(Type service, Stack<Type> path)
        {
            // An unnamed request is served by any binding of the service, named or not.
            Binding binding = bindings.FirstOrDefault(b => b.Service == service);
            if (binding == null)
            {
                if (service.IsInterface || service.IsAbstract || service.IsValueType || service == typeof(string))
                {
                    // This stub throws InvalidOperationException for an unresolvable service and
                    // for cycles; Ninject reports these as ActivationException.
                    throw new InvalidOperationException("No binding available for " + service.FullName);
                }
                return Create(service, path);
            }
            if (!binding.Singleton)
            {
                return Create(binding.Implementation, path);
            }
            if (binding.Instance == null)
            {
                binding.Instance = Create(binding.Implementation, path);
            }
            return binding.Instance;
        }

        private object Create(Type type, Stack<Type> path)
        {
            if (path.Contains(type))
            {
                throw new InvalidOperationException("Cyclical dependency while activating " + type.FullName);
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | (settings.InjectNonPublic ? BindingFlags.NonPublic : 0);
            ConstructorInfo[] ctors = type.GetConstructors(flags);
            ConstructorInfo ctor = ctors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), false))
                                   ?? ctors.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (ctor == null)
            {
                throw new InvalidOperationException("No usable constructor on " + type.FullName);
            }
            path.Push(type);
            try
            {
                object[] args = ctor.GetParameters().Select(p => Resolve(p.ParameterType, path)).ToArray();
                return ctor.Invoke(args);
            }
            finally
            {
                path.Pop();
            }
        }
    }

    internal class Binding
    {
        public Type Service;
        public Type Implementation;
        public bool Singleton;
        public object Instance;
    }
}

namespace Ninject.Syntax
{
    public class BindingSyntax<T>
    {
        internal readonly Binding Binding;

        internal BindingSyntax(Binding binding)
        {
            Binding = binding;
        }

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            Binding.Implementation = typeof(TImplementation);
            return this;
        }

        public BindingSyntax<T> ToConstant(T value)
        {
            Binding.Instance = value;
            Binding.Singleton = true;
            return this;
        }

        public BindingSyntax<T> InSingletonScope()
        {
            Binding.Singleton = true;
            return this;
        }

        /// <summary>
        /// The name is dropped in this stub, so named and unnamed bindings of one service cannot be
        /// told apart. Ninject keeps the name as binding metadata, and there an unnamed request
        /// that matches several bindings fails as ambiguous rather than taking the first.
        /// </summary>
        public BindingSyntax<T> Named(string name)
        {
            return this;
        }
    }
}

namespace Ninject.Modules
{
    using Ninject.Syntax;

    public abstract class NinjectModule
    {
        private StandardKernel kernel;

        public abstract void Load();

        internal void OnLoad(StandardKernel kernel)
        {
            this.kernel = kernel;
            Load();
        }

        protected BindingSyntax<T> Bind<T>()
        {
            if (kernel == null)
            {
                throw new InvalidOperationException("The module is not being loaded into a kernel");
            }
            var binding = new Binding { Service = typeof(T), Implementation = typeof(T) };
            kernel.AddBinding(binding);
            return new BindingSyntax<T>(binding);
        }
    }
}
