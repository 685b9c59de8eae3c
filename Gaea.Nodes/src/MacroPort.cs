/*
 * Acts as an interface port of a macro. On build it copies whatever map arrives on its input and
 * forwards it. When nothing arrives, it substitutes a constant map chosen by Fallback, and it tags
 * the output with a render intent derived from Display. Validation applies only when IsOptional is
 * false: the input must then be connected and carry a map at the context resolution. UpdateUI
 * shows the Fallback choice only for optional ports. Two static converters translate between
 * display and render intents, and they do not round-trip for every value.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    [Name("MacroPort")]
    [Family("Routing")]
    [Toolbox(NodeCategory.Routing)]
    [Classification(Classification.Interface)]
    public class MacroPort : Node
    {
        #region Variables
        TransferDirection direction;
        DisplayIntent display;
        bool optional;
        FallbackMap fallback;
        #endregion

        public MacroPort()
        {
            Name = "MacroPort";
        }

        #region Parameters

        [Parameter(Parameters.Dropdown, TransferDirection.Input)]
        public TransferDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }


        [Parameter(Parameters.Dropdown, DisplayIntent.Heightfield)]
        public DisplayIntent Display
        {
            get { return display; }
            set { display = value; }
        }


        [Parameter(false)]
        public bool IsOptional
        {
            get { return optional; }
            set { optional = value; }
        }


        [Parameter(Parameters.Dropdown, FallbackMap.Null)]
        public FallbackMap Fallback
        {
            get { return fallback; }
            set { fallback = value; }
        }

        #endregion

        #region Behavior
        
        internal override void UpdateUI()
        {
            // The key is the Fallback property's name as a string, so renaming that property
            // requires changing this text.
            VisibilityTable["Fallback"] = IsOptional;
        }

        internal override string[] CheckValidity()
        {
            // A required port fails when it is not connected or its resolution does not match.
            var checks = new List<string>();
            if (IsOptional == false)
            {
                if (In.IsConnected)
                {
                    // A connected input that yields no map is reported as an invalid resolution
                    // too, not as a separate error.
                    var input = In.GetMap();
                    if (input == null || input.Resolution != context.Resolution)
                    {
                        checks.Add(ErrorChecker.InvalidResolution);
                    }
                }
                else
                {
                    // Only required ports reach this branch; an optional, unconnected port
                    // produces no checks at all.
                    checks.Add(ErrorChecker.NotConnectedAsIs(In));
                }
            }
            return checks.ToArray();
        }

        // The core procedure.
        internal override void Build()
        {
            // The evaluation of a macro interface port, is a pass through always.
            var map = In.GetMap()?.Copy();

            // But if the user has specified the option of a fallback map of specified type then
            if (map == null)
            {
                // Black builds a constant 0 map and White a constant 1 map. Grey passes the same 1
                // value with an extra true argument. Null and any unlisted value leave the map
                // null.
                map = Fallback switch
                {
                    FallbackMap.Null => null,
                    FallbackMap.Black => MapUtils.Constant(0m, true),
                    FallbackMap.White => MapUtils.Constant(1m, true),
                    FallbackMap.Grey => MapUtils.Constant(1m, true, true),
                    _ => null
                };
            }
            // With no input and a Null fallback, Build returns without calling Commit, so nothing
            // new is written to the output.
            if (map == null) return;

            // Map the display intent to a render intent.
            var preview = Display switch
            {
                DisplayIntent.Heightfield => RenderIntent.Heightfield,
                DisplayIntent.Mask => RenderIntent.BlackWhite,
                DisplayIntent.Color => RenderIntent.Color,
                _ => RenderIntent.Heightfield,
            };

            // And assign to the preview of the new map output.
            map.Info.RenderIntent = preview;

            // Perform the commit to the output ports, and the IO stream for forwarding.
            Out.RenderIntent = map.Info.RenderIntent;
            // Out.RenderIntent is set just before the commit, so the port and the committed map
            // carry the same intent.
            Commit(map, true, true);
        }

        // Converter from display intent to render intent.
        internal static RenderIntent ToRenderIntent(DisplayIntent intent)
        {
            // This uses the same mapping as the inline switch in Build; for example, Mask gives
            // BlackWhite, and any unlisted value falls back to Heightfield.
            return intent switch
            {
                DisplayIntent.Heightfield => RenderIntent.Heightfield,
                DisplayIntent.Mask => RenderIntent.BlackWhite,
                DisplayIntent.Color => RenderIntent.Color,
                _ => RenderIntent.Heightfield
            };
        }

        // Converter for intent types.
        internal static DisplayIntent ToDisplayIntent(RenderIntent intent)
        {
            // Colorize and Color both map to Color, so
            // ToDisplayIntent(ToRenderIntent(Color)) yields Color. Any render intent not
            // listed throws ArgumentOutOfRangeException instead of defaulting.
            return intent switch
            {
                RenderIntent.Heightfield => DisplayIntent.Heightfield,
                RenderIntent.BlackWhite => DisplayIntent.Mask,
                RenderIntent.Colorize => DisplayIntent.Color,
                RenderIntent.Color => DisplayIntent.Color,
                _ => throw new ArgumentOutOfRangeException(nameof(intent), intent, null)
            };
        }

        #endregion
    }
}
