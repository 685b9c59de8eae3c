/*
 * Editions as an enum, valued 0 to 4 in declared order.
 */
namespace Gaea.Services;

public enum Edition
{
    Community,
    Indie,
    Professional,
    Enterprise,
    Ultra
}
