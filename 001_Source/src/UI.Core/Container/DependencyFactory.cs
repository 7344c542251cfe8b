/*
 * Builds one Unity container the first time the class is used and keeps it for the process.
 * Resolving either interface creates a new instance of its registered class each time.
 */
using UI.Core.Communication.ResponseHandlers;
using UI.Core.Factory;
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
            container.RegisterType<IRuleDependencyCreator, RuleDependencyCreator>();
            container.RegisterType<ILogInListResponseHandler, LogInListResponseHandler>();
            return container;
        }
    }
}
