using System.Linq;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

// Custom models the player drops in.
[Collection("game")]
public sealed class ModelTests(GameFixture fixture)
{
    // Eight corners, six square faces with UVs (16 distinct corner and UV pairs), negative indices on the last face.
    public const string Cube = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\n" +
        "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
        "f 1/1 2/2 3/3 4/4\nf 5/1 6/2 7/3 8/4\nf 1/1 5/2 8/3 4/4\nf 2/1 6/2 7/3 3/4\nf 4/1 3/2 7/3 8/4\nf -8/1 -7/2 -3/3 -4/4\n";

    [Fact]
    public void AnObjInTheModelsFolderBecomesTheRodsMesh()
    {
        // The fixture wrote rod.obj before the start; inactive children are searched too.
        var meshes = ObjectDB.instance.GetItemPrefab("VDW_FishingRod").GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh);
        var rod = Assert.Single(meshes, m => m != null && m.name == "rod");
        // One vertex for each corner and UV pair: not 8 for the corners, nor 24 for the face
        // corners.
        Assert.Equal(16, rod.vertexCount);
    }
}
