// Stand-in for the game engine (UnityEngine.Rendering): the graphics API and blend factor names.
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17, Vulkan = 21 }
public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
