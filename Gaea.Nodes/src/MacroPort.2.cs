using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Connects a multi-input macro to its corresponding input or output,
/// corresponding to the respective editor input.
/// </summary>
[Name("MacroPort")]
[Family("Routing")]
[Toolbox(NodeCategory.None)]
[Classification(Classification.Reference)]
public class MacroPort : Node
{
    /// <summary>
    /// Macro port transfer direction
    /// </summary>
    private TransferDirection _direction;

    /// <summary>
    /// Macro port display intent
    /// </summary>
    private DisplayIntent _display;

    /// <summary>
    /// Whether or not this may be passed an input via the Port node
    /// </summary>
    bool _isOptional;

    /// <summary>
    /// Optional map override for macro ports and nodes
    /// </summary>
    private FallbackMap _fallback;


    /// <summary>
    /// Creates port node for macros.
    /// </summary>
    public MacroPort()
    {
        // The display name stays "Macro Port In" even when Direction is set to Output.
        Name = "Macro Port In";
    }

    /// <summary>
    /// Gets or sets whether or not this is an input or output port
    /// </summary>      
    [Parameter(Parameters.Dropdown, TransferDirection.Input, 0f, 1f)]
    public TransferDirection Direction
    {
        get
        {
            return _direction;
        }
        set
        {
            _direction = value;
        }
    }

    /// <summary>
    /// Gets or sets how the port's map is displayed
    /// </summary>      
    [Parameter(Parameters.Dropdown, DisplayIntent.Heightfield,  0f, 1f)]
    public DisplayIntent Display
    {
        get
        {
            return _display;
        }
        set
        {
            _display = value;
        }
    }

    /// <summary>
    /// Gets or sets whether or not this is required/optional
    /// </summary>       
    [Parameter(false, 0f, 1f)]
    public bool IsOptional
    {
        get
        {
            return _isOptional;
        }
        set
        {
            _isOptional = value;
        }
    }

    /// <summary>
    /// Gets or sets the map used when no input is available
    /// </summary>       
    [Parameter(Parameters.Dropdown, FallbackMap.Null, 0f, 1f)]
    public FallbackMap Fallback
    {
        get
        {
            return _fallback;
        }
        set
        {
            _fallback = value;
        }
    }

    /// <summary>
    /// Updates UI
    /// </summary>
    internal override void UpdateUI()
    {
        // The Fallback choice is only shown when IsOptional is true; the "In" port is never hidden.
        VisibilityTable["Fallback"] = IsOptional;
    }

    /// <summary>
    /// Checks validity
    /// </summary>
    /// <returns></returns>
    internal override string[] CheckValidity()
    {
        List<string> output = new();

        //check for map resolution if not using default input
        if (!IsOptional)
        {
            // Optional ports are never validated. Only a required port must be connected and match
            // the context resolution.
            if (In.IsConnected)
            {
                //repopulate team editor input with main input if correct
                Map map = In.GetMap();

                // A connected port with no map yet is not reported as an error, because the map
                // may simply not be built.
                if (map == null)
                {
                    return output.ToArray();
                }

                //check resolution
                if (map.Resolution != context.Resolution)
                {
                    // For example, a 512 input inside a 1024 context adds this message. Build
                    // still commits the map unchanged.
                    output.Add($"Input map resolution ({map.Resolution}) does not match Macro's output resolution ({context.Resolution}).");
                }
            }
            else
            {
                output.Add("Input not connected");
            }
        }  

        return output.ToArray();
    }

    /// <summary>
    /// Builds the port
    /// </summary>
    internal override void Build()
    {
        //checkmap
        Map inputMap = In.GetCopy();

        //fallback handling
        if (inputMap == null)
        {  
            // The fallback only applies when there is no input copy at all. A connected map always
            // wins over the fallback.
            switch(Fallback)
            {   
                default:
                // Unknown enum values fall through to Null, so the node commits nothing.
                case FallbackMap.Null:
                    break;
                case FallbackMap.Black:
                    inputMap = Singleton.Black();
                    break;
                case FallbackMap.White:
                    inputMap = Singleton.White(); 
                    break;
                case FallbackMap.Grey:
                    // Grey is produced as White(true), not as its own singleton.
                    inputMap = Singleton.White(true); 
                    break;
            }
        }

        //replace map
        if (inputMap == null)
        {
            // With no input and a Null fallback, nothing is committed, and the output keeps
            // whatever it held before.
            return;
        }

        //reassign rendering intent so that the fallback map doesn't match the preview settings
        Map fallbackMap = inputMap;
        // This repeats ToRenderIntent(Display), so both mappings must be kept in step.
        RenderIntent macroIntent =  Display switch
        {   
            DisplayIntent.Heightfield => RenderIntent.Unspecified,
            DisplayIntent.Mask => RenderIntent.Mask,
            DisplayIntent.Color => RenderIntent.Color,
            _ =>  RenderIntent.Unspecified
        };
        // The fallback variable is the same object as inputMap, so this sets the intent on the map
        // that gets committed. When that map is a Singleton result, the change applies to whatever
        // object the singleton returned.
        fallbackMap.Info.RenderIntent = macroIntent;

        // This must run after the intent is reassigned, so the output port takes the
        // Display-derived intent.
        Out.RenderIntent = inputMap.Info.RenderIntent;

        // The true flag is passed to Commit.
        Commit(inputMap, true);
    }

    /// <summary>
    /// The map this port stands for when nothing is passed in: the Fallback map Build commits (null for Null)
    /// </summary>
    internal Map Store => Fallback switch
    {
        FallbackMap.Black => Singleton.Black(),
        FallbackMap.White => Singleton.White(),
        FallbackMap.Grey => Singleton.White(true),
        _ => null
    };

    /// <summary>
    /// Converts DisplayIntent to RenderIntent
    /// </summary>
    /// <param name="intent"></param>
    /// <returns></returns>
    internal static RenderIntent ToRenderIntent (DisplayIntent intent) =>     
        intent switch
        {
            DisplayIntent.Heightfield => RenderIntent.Unspecified,
            DisplayIntent.Mask => RenderIntent.Mask,
            DisplayIntent.Color => RenderIntent.Color,
            _ =>  RenderIntent.Unspecified
        };

    /// <summary>
    /// Converts RenderIntent to DisplayIntent
    /// </summary>
    /// <param name="intent"></param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    internal static DisplayIntent ToDisplayIntent (RenderIntent intent) =>
        intent switch
        {
            RenderIntent.Unspecified => DisplayIntent.Heightfield,
            RenderIntent.Mask => DisplayIntent.Mask,
            RenderIntent.Color => DisplayIntent.Color,
            RenderIntent.Preview => DisplayIntent.Heightfield,
            _ =>  throw new ArgumentOutOfRangeException(nameof(intent), intent, null),
        };
}
