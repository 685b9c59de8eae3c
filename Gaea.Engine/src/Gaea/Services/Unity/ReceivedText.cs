/*
 * Callback that receives a single string.
 */
namespace Gaea.Services.Unity
{
    public delegate void ReceivedText(string text);
}
