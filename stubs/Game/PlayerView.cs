// Stand-in for the game's mouse look and game camera: the player turns their view, and the camera follows it (plain, for building and running the plug-in here).
using UnityEngine;

public partial class Player
{
    private float m_lookPitch;

    /// <summary>The mouse's move this frame, in degrees: x turns the player, y raises the view.</summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation = transform.rotation * Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    public Vector3 GetLookDir() => transform.rotation * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
}

public partial class GameCamera
{
    /// <summary>Looks along the local player's view from their eyes.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player) transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(player.GetLookDir()));
    }
}
