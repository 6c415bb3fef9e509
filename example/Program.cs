// Plays Unity's part: creates the object that carries Bootstrap, then runs the frame loop.
using UnityEngine;

new GameObject().AddComponent(typeof(Bootstrap));
Application.Run();
