using System.Threading;
using Unity;

namespace Zalvetor.Exodus.Utilities
{
    public class Unity
    {
        /// <summary>
        /// ExecutionAndPublication makes every thread get the same single container.
        /// </summary>
        private static readonly System.Lazy<IUnityContainer> _instance = new System.Lazy<IUnityContainer>(() => new UnityContainer(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Private so the class serves only as the holder of the shared instance.
        /// </summary>
        private Unity()
        {
        }

        /// <summary>
        /// Gets the instance of a lazy initialized <see cref="IUnityContainer"/>.
        /// </summary>
        /// <value>
        /// The instance of lazy-initialized unity container.
        /// </value>
        public static IUnityContainer Instance => _instance.Value;
    }
}
