// Stand-in for the game's chalkboard classes (QuadPainterGPU, DrawingManager): a painted grid of colour indexes per board, shared with the other players.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

/// <summary>One chalkboard: PaintColors[x].Ints[y] is the colour index of each cell (0 = blank).</summary>
public class QuadPainterGPU : NetworkBehaviour
{
    public const string ImageChannel = "QuadPainterGPU.GetQuadImage";

    public IntList[] PaintColors;
    private RenderTexture _rt;
    private Dictionary<Vector2Int, Color> _pixelsToUpdate = new Dictionary<Vector2Int, Color>();
    public Color[] Palette = { Color.clear, Color.white, Color.red, Color.green, Color.blue, Color.yellow };

    /// <summary>Sets up a blank board of width x height cells.</summary>
    public void Init(int width, int height)
    {
        PaintColors = new IntList[width];
        for (int x = 0; x < width; x++)
        {
            PaintColors[x] = new IntList { Ints = new List<int>(new int[height]) };
        }
        _rt = new RenderTexture(width, height, 0);
    }

    /// <summary>The local player draws one cell.</summary>
    public void Paint(int x, int y, int colorIndex)
    {
        PaintColors[x].Ints[y] = colorIndex;
        _pixelsToUpdate[new Vector2Int(x, y)] = Palette[colorIndex % Palette.Length];
    }

    /// <summary>The woven target RPC: sends the whole board image to one player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetQuadImage(PlayerID target, IntList[] paintColors, RPCInfo info = default)
    {
        using (BitPacker packer = BitPackerPool.Get())
        {
            Packer<PlayerID>.Write(packer, target);
            Packer<int>.Write(packer, paintColors.Length);
            foreach (IntList column in paintColors)
            {
                Packer<int>.Write(packer, column.Ints.Count);
                foreach (int value in column.Ints) Packer<int>.Write(packer, value);
            }
            NetworkStandIn.Broadcast(ImageChannel, packer.ToBitData());
        }
    }

    /// <summary>The RPC body: the board takes the received image and redraws every cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetQuadImage_Original_1(PlayerID target, IntList[] paintColors, RPCInfo info)
    {
        if (paintColors == null) return;
        if (!ReferenceEquals(paintColors, PaintColors))
        {
            PaintColors = new IntList[paintColors.Length];
            for (int x = 0; x < paintColors.Length; x++) PaintColors[x] = new IntList { Ints = new List<int>(paintColors[x].Ints) };
        }
        _pixelsToUpdate.Clear();
        for (int x = 0; x < PaintColors.Length; x++)
        {
            for (int y = 0; y < PaintColors[x].Ints.Count; y++)
            {
                _pixelsToUpdate[new Vector2Int(x, y)] = Palette[PaintColors[x].Ints[y] % Palette.Length];
            }
        }
    }

    /// <summary>Pending cells are drawn into the render texture once a frame.</summary>
    private void LateUpdate()
    {
        _pixelsToUpdate.Clear();
    }
}

public class DrawingManager : MonoSingleton<DrawingManager>
{
    public List<QuadPainterGPU> QuadPainterGPUS = new List<QuadPainterGPU>();
    /// <summary>The board the local player is drawing on, or -1.</summary>
    public int _boardIndex = -1;
}
