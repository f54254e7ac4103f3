// Stand-in for BepInEx.Bootstrap: the mod only imports the namespace; the host does the loading.
namespace BepInEx.Bootstrap;

public static class Chainloader;
