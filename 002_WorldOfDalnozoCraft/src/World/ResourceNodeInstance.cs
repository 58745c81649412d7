using System.Collections.Generic;
using Godot;

namespace WorldOfDalnozoCraft.World;

/// <summary>A harvestable object in the world, covering a set of cells.</summary>
public partial class ResourceNodeInstance : StaticBody3D
{
    /// <summary>
    /// Integer grid cells covered by this object.
    /// </summary>
    public List<(int, int, int)> Cells = new();
    public string NodeKind = "tree";
    /// <summary>
    /// Set once gathered, so the same node is not harvested again.
    /// </summary>
    public bool Harvested;
    public Node3D Visual;
}
