/*
 * Holds an entity's visibility and render mode in serialized fields; each property setter stores
 * the new value and then raises its matching change event.
 */
using MessagePack;

namespace Entities.Components
{
    [OnlyOne]
    public abstract class ViewObjectBaseComponent : EntityComponent
    {
        /// <summary>
        /// New components start visible and in Mesh render mode until deserialization or a setter
        /// changes them.
        /// </summary>
        [Key("visible")]
        private bool _visible = true;
        [Key("rendermode")]
        private EntityRenderMode _renderMode = EntityRenderMode.Mesh;

        public event System.EventHandler<bool> onVisibilityChanged;
        public event System.EventHandler<EntityRenderMode> onRenderModeChanged;

        [IgnoreMember]
        public bool Visible
        {
            get { return _visible; }
            // The event fires on every assignment, even when the value is unchanged.
            set
            {
                _visible = value;
                onVisibilityChanged?.Invoke(this, value);
            }
        }

        [IgnoreMember]
        public EntityRenderMode RenderMode
        {
            get { return _renderMode; }
            set
            {
                _renderMode = value;
                onRenderModeChanged?.Invoke(this, value);
            }
        }
    }
}
