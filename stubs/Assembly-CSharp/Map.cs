// Stand-in for the game's minimap (MapManager): one dot per player in the lobby, placed from the player's position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class MapManager : MonoSingleton<MapManager>
{
    public RectTransform _mapContent;
    public float MapScale = 4f;
    private List<RectTransform> _playerIcons = new List<RectTransform>();

    private void Update()
    {
        UpdatePosition();
    }

    /// <summary>Keeps one dot per player (in the player panel's order) and moves it to the player's place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePosition()
    {
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        int count = panel != null ? panel.PlayerTransforms.Count : 0;
        while (_playerIcons.Count > count)
        {
            RectTransform extra = _playerIcons[_playerIcons.Count - 1];
            _playerIcons.RemoveAt(_playerIcons.Count - 1);
            if (extra != null) Destroy(extra.gameObject);
        }
        while (_playerIcons.Count < count)
        {
            var dot = new GameObject("PlayerIcon", typeof(RectTransform));
            dot.AddComponent<Image>();
            if (_mapContent != null) dot.transform.SetParent(_mapContent, false);
            _playerIcons.Add((RectTransform)dot.transform);
        }
        for (int i = 0; i < count; i++)
        {
            RectTransform icon = _playerIcons[i];
            string name = i < panel.IDInfos.Count ? panel.IDInfos[i].DisplayName : string.Empty;
            icon.gameObject.name = "PlayerIcon " + name;
            if (panel.PlayerTransforms[i] == null) continue;
            Vector3 world = panel.PlayerTransforms[i].transform.position;
            icon.anchoredPosition = new Vector2(world.x * MapScale, world.z * MapScale);
        }
    }
}
