/*
 * Layout kinds Dock 0 through Horizontal 3, then Row 4 and Uniform 5, plus the layout-provider
 * interface.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum ParameterLayoutKind
{
    Dock = 0,
    UniformGrid = 1,
    Grid = 2,
    Horizontal = 3,
    Row,
    Uniform,
}

public interface IParameterLayoutProvider
{
    ParameterLayout GetParameterLayout();
}
