// Stand-in for UnityEngine.Rendering: the enums the mod reads (a client's graphics device, shadows, texture copies).
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
public enum ShadowCastingMode { Off, On }
[System.Flags] public enum CopyTextureSupport { Basic = 1, DifferentTypes = 4 }
