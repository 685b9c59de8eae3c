/*
 * Carries one frame's elapsed time, fixed when the context is constructed.
 */
namespace DalsaTec.Gaea.RenderEngine.Core
{
    public sealed class UpdateContext
    {
        private readonly float _deltaTime;
        public float DeltaTime => _deltaTime;
        public UpdateContext(float deltaTime)
        {
            _deltaTime = deltaTime;
        }
    }
}
