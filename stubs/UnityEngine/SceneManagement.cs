// Stand-in for UnityEngine.SceneManagement: the mod only imports the namespace, so one plain type holds it.
namespace UnityEngine.SceneManagement;

public struct Scene;
