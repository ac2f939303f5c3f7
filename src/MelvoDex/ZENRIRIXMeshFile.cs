/*
 * Reads a mesh from a little-endian binary file holding a magic int, a second int that is skipped,
 * then four count-prefixed arrays: positions, normals, UVs and triangle indices. A missing file or
 * wrong magic returns a status, while a count outside 0..MaxCount throws InvalidDataException and
 * a truncated file throws from BinaryReader. Normals and UVs are used only when their count equals
 * the vertex count.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace MelvoDex;

/// <summary>
/// The mod's own compact mesh file. Little-endian, read with BinaryReader.
/// </summary>
internal static class ZENRIRIXMeshFile
{
    // "YGSH"
    private const int Magic = 0x48534759;
    private const int MaxCount = 10_000_000;

    /// <summary>Read a mesh from <paramref name="path"/>.</summary>
    internal static ZENRIRIXMeshFileStatus TryRead(string path, string meshName, string label, out Mesh mesh)
    {
        // The mesh stays null on every path except Loaded, including thrown exceptions.
        mesh = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return ZENRIRIXMeshFileStatus.Missing;
        }

        using BinaryReader reader = new(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        int magic = reader.ReadInt32();
        // This second header int is read but never checked.
        reader.ReadInt32();
        if (magic != Magic)
        {
            return ZENRIRIXMeshFileStatus.BadMagic;
        }

        int vertices = ReadCount(reader, label, "vertices");
        Vector3[] positions = new Vector3[vertices];
        for (int i = 0; i < vertices; i++)
        {
            positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        int normals = ReadCount(reader, label, "normals");
        Vector3[] normalData = new Vector3[normals];
        for (int i = 0; i < normals; i++)
        {
            normalData[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        int uvs = ReadCount(reader, label, "UVs");
        Vector2[] uvData = new Vector2[uvs];
        for (int i = 0; i < uvs; i++)
        {
            uvData[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }

        int indices = ReadCount(reader, label, "triangle indices");
        int[] triangles = new int[indices];
        for (int i = 0; i < indices; i++)
        {
            triangles[i] = reader.ReadInt32();
        }

        // UInt32 indices allow more than 65535 vertices, and HideAndDontSave keeps the mesh out of
        // the hierarchy and out of scene saves.
        mesh = new Mesh
        {
            name = meshName,
            indexFormat = IndexFormat.UInt32,
            hideFlags = HideFlags.HideAndDontSave
        };
        mesh.vertices = positions;
        if (normals == vertices)
        {
            mesh.normals = normalData;
        }

        if (uvs == vertices)
        {
            mesh.uv = uvData;
        }

        mesh.triangles = triangles;
        // Runs after triangles are set, because recalculated normals are built from them. For
        // example, 4 vertices with 0 normals are recalculated here, while 4 UVs are applied above.
        if (normals != vertices)
        {
            mesh.RecalculateNormals();
        }

        mesh.RecalculateBounds();
        return ZENRIRIXMeshFileStatus.Loaded;
    }

    private static int ReadCount(BinaryReader reader, string label, string part)
    {
        int count = reader.ReadInt32();
        // Zero is allowed; -1 or 10_000_001 throws with the label and part in the message.
        return count is < 0 or > MaxCount
            ? throw new InvalidDataException(label + " mesh has an invalid " + part + " count (" + count + ").")
            : count;
    }
}
