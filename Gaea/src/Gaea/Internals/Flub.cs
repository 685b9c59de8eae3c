/*
 * Tree node with a name, a description and a child list, which stays null until assigned.
 */
using System.Collections.Generic;

namespace Gaea.Internals;

public class Flub
{
    public Flub()
    {
    }

    public string Name { get; set; }
    public string Description { get; set; }
    public List<Flub> Flubs { get; set; }
}
