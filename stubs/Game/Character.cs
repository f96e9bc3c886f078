// Stands in for the game's Character: only the name that the plugin logs.
public class Character : UnityEngine.MonoBehaviour
{
    public string m_name;
}
