using Unity;

namespace UI.Core.Container
{
    /// <summary>The implementations that the library resolves.</summary>
    public static class DependencyFactory
    {
        public static IUnityContainer Container { get; } = CreateContainer();

        private static IUnityContainer CreateContainer()
        {
            var container = new UnityContainer();
            container.RegisterType<Factory.IRuleDependencyCreator, Factory.RuleDependencyCreator>();
            container.RegisterType<Communication.ResponseHandlers.ILogInListResponseHandler, Communication.ResponseHandlers.LogInListResponseHandler>();
            return container;
        }
    }
}
