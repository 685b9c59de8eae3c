/*
 * Holds a DeltaTime value, fixed at construction, that SceneModel.Update passes to visible
 * objects.
 */
namespace DalsaTec.Gaea.RenderEngine.Core;

public sealed class UpdateContext
{
    private readonly float deltaTime;

    public float DeltaTime => deltaTime;

    public UpdateContext(float deltaTime)
    {
        this.deltaTime = deltaTime;
    }
}
