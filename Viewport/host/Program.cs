// What the Unity player does with the viewport scene: make its objects, send Awake and Start
// once, then Update and LateUpdate each frame until the application quits. An exception from a
// script is logged and the frame loop goes on, as in Unity.
using System.Reflection;
using UnityEngine;

var quit = false;
Application.quitting += () => quit = true;

var surface = new GameObject("Surface");
surface.AddComponent<Renderer>().materials = new[] { new Material(), new Material() };
var viewport = new GameObject("Viewport");
var dispatcher = viewport.AddComponent<UnityMainThreadDispatcher>();
var comms = viewport.AddComponent<Comms>();
comms.SURFACE = surface;
MonoBehaviour[] scripts = { dispatcher, comms };

Send("Awake");
Send("Start");
while (!quit)
{
    Send("Update");
    Send("LateUpdate");
    Thread.Sleep(1000 / Math.Max(1, Application.targetFrameRate));
}

void Send(string message)
{
    foreach (var script in scripts)
    {
        try
        {
            script.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(script, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogError(e.InnerException);
        }
    }
}
