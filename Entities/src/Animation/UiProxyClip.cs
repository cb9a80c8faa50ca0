using System.Threading.Tasks;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Persistence;

namespace Entities.Animation
{
    /// <summary>
    ///     Ui only Proxy object for a clip that is stored in a different file and would require loading to get more info
    /// </summary>
    public sealed class UiProxyClip : AnimationClip
    {
        /// <summary>
        /// Stands in for a clip that has not been loaded; LazyLoad loads the real clip from a world
        /// when it is needed.
        /// </summary>
        public UiProxyClip(int unionType,
            System.Func<World, Task<BaseClip>> lazyload)
        {
            this.UnionType = unionType;
            this.LazyLoad = lazyload;
        }

        public int UnionType { get; }
        public System.Func<World, Task<BaseClip>> LazyLoad { get; }

        /// <summary>
        /// A settable name, so the proxy can show a name before the clip itself is loaded.
        /// </summary>
        public override string name { get; set; }
    }
}
