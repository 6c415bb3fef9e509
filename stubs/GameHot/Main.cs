// Stand-in for the game's code (assembly GameHot), which is built and published apart from this shell.
using UnityEngine;

public class Main : MonoBehaviour
{
    private void Awake()
    {
        Debug.Log("GameHot: game started");
    }
}
