/*
 * Holds one colour stop: a colour string paired with a numeric offset, kept in plain fields behind
 * internal properties. Every accessor wraps its field access in a try/catch that logs through
 * Logit and rethrows.
 */
using System;
using Gaea.Engine.Exceptions;

namespace Gaea.Engine.Constants
{
    internal struct ColorStop
    {
        private string color;
        private double offset;

        /// <summary>
        /// Chaining to this() zero-initializes both fields first, which lets the constructor assign
        /// through the property setters instead of the fields.
        /// </summary>
        public ColorStop(string color, double offset) : this()
        {
            Color = color;
            Offset = offset;
        }

        /// <summary>
        /// Failures are logged with the struct and, for setters, the incoming value; the bare throw
        /// keeps the original stack trace.
        /// </summary>
        internal string Color
        {
            get
            {
                try
                {
                    return color;
                }
                catch (Exception ex)
                {
                    Logit.LogException(ex, this);
                    throw;
                }
            }
            set
            {
                try
                {
                    color = value;
                }
                catch (Exception ex)
                {
                    Logit.LogException(ex, this, value);
                    throw;
                }
            }
        }

        internal double Offset
        {
            get
            {
                try
                {
                    return offset;
                }
                catch (Exception ex)
                {
                    Logit.LogException(ex, this);
                    throw;
                }
            }
            set
            {
                try
                {
                    offset = value;
                }
                catch (Exception ex)
                {
                    Logit.LogException(ex, this, value);
                    throw;
                }
            }
        }
    }
}
