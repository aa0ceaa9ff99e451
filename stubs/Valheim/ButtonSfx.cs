// Stand-in for Valheim (the game): ButtonSfx, the component that gives a UI button its click and
// select sounds, as prefabs spawned when the button is used.
using UnityEngine;

public partial class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;
}
