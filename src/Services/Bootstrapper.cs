/*
 * Adds the app's registrations to the Autofac container built by AutofacBootstrapper: NLog as
 * ILog, and the clean-history repository. The base registrations are applied first.
 */
using Autofac;
using Prism.Autofac;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;

namespace Services
{
    public class Bootstrapper : AutofacBootstrapper
    {
        protected override void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            base.ConfigureContainerBuilder(builder);
            // The parameterless LoggerNLog logs through NLog's own configuration.
            builder.Register(c => new LoggerNLog()).As<ILog>();
            builder.RegisterType<CleanHistroyRepository>().As<ICleanHistroyRepository>();
        }
    }
}
