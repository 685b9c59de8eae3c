/*
 * Chooses between the Height and Measure modes of measurement.
 */
namespace DalsaTec.Gaea.Controls.Measurement;

public enum MeasureMode
{
    Height,
    Measure
}
