/*
 * Stand-in for Prism.Autofac's AutofacBootstrapper, which no registry here serves. Only what the
 * service uses: Run() creates an Autofac ContainerBuilder, lets the subclass register its types
 * and builds the container.
 */
using Autofac;

namespace Prism.Autofac
{
    public abstract class AutofacBootstrapper
    {
        public IContainer Container { get; protected set; }

        public void Run()
        {
            var builder = new ContainerBuilder();
            ConfigureContainerBuilder(builder);
            Container = builder.Build();
        }

        protected virtual void ConfigureContainerBuilder(ContainerBuilder builder)
        {
        }
    }
}
