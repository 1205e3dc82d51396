// Stand-in for the SolbeTec IDE: colours, textures and the renderer. Nothing is drawn on a screen;
// the renderer counts what each frame draws. Plain working replacements, not the IDE's code.
using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.Core.Utils;

namespace Graphics
{
	/// <summary>Icon font glyphs by name.</summary>
	public class IconTTF
	{
		public static Dictionary<string, int> Indirection { get; } = new Dictionary<string, int>();

		private readonly string m_font;
		private readonly string m_name;

		public IconTTF(string _font, string _name)
		{
			m_font = _font;
			m_name = _name;
		}

		public override string ToString()
		{
			return Indirection.TryGetValue(m_name, out int glyph) ? m_font + ":" + (char)glyph : m_font + ":" + m_name;
		}
	}
}

namespace SolbeTec.Graphics
{
	/// <summary>A colour packed as ABGR, red in the lowest byte.</summary>
	public class Colour
	{
		public float redf, greenf, bluef, alphaf;

		public Colour(uint _abgr)
		{
			redf = (_abgr & 0xFF) / 255f;
			greenf = ((_abgr >> 8) & 0xFF) / 255f;
			bluef = ((_abgr >> 16) & 0xFF) / 255f;
			alphaf = (_abgr >> 24) / 255f;
		}
	}

	public class ImageRef
	{
		public bool LoadFailed { get; set; }
	}

	public class Texture
	{
		public ImageRef ImageRef { get; } = new ImageRef();
	}

	public class TextureRef : IDisposable
	{
		public string Path { get; set; }
		public int width { get; set; }
		public int height { get; set; }
		public Texture ActualTexture { get; } = new Texture();
		public bool Disposed { get; private set; }
		public void Dispose() { Disposed = true; }
	}

	public static class TextureManager
	{
		/// <summary>Reads a PNG's size from its header; a missing or non-PNG file fails to load.</summary>
		public static TextureRef Load(string _path)
		{
			var tex = new TextureRef { Path = _path };
			byte[] head = new byte[24];
			int read = 0;
			if (File.Exists(_path))
				using (var stream = File.OpenRead(_path))
					read = stream.Read(head, 0, 24);
			if (read < 24 || head[1] != 'P' || head[2] != 'N' || head[3] != 'G')
			{
				tex.ActualTexture.ImageRef.LoadFailed = true;
				return tex;
			}
			tex.width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
			tex.height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
			return tex;
		}
	}

	/// <summary>Counts what is drawn in the current frame.</summary>
	public static class Renderer
	{
		public static int Vertices { get; private set; }
		public static int Shapes { get; private set; }
		public static List<TextureRef> Textures { get; } = new List<TextureRef>();

		public static void BeginFrame()
		{
			Vertices = 0;
			Shapes = 0;
			Textures.Clear();
		}

		internal static void Draw(int _vertices, TextureRef _texture)
		{
			Vertices += _vertices;
			if (_texture != null && !Textures.Contains(_texture))
				Textures.Add(_texture);
		}

		internal static void DrawShape() { Shapes++; }
	}

	public enum ePrimType { TriangleList }

	public struct VertexFormatXYCUV
	{
		public float x, y, u, v;
		public Colour colour;
	}

	public class PrimitiveBuilder<T>
	{
		private readonly List<VertexFormatXYCUV> m_vertices;
		private TextureRef m_texture;

		public PrimitiveBuilder(ePrimType _type, int _capacity, string _name)
		{
			m_vertices = new List<VertexFormatXYCUV>(_capacity);
		}

		public PrimitiveBuilder<T> SetTexture1(TextureRef _texture)
		{
			m_texture = _texture;
			return this;
		}

		public void AddXYCUV(float _x, float _y, Colour _colour, float _u, float _v)
		{
			m_vertices.Add(new VertexFormatXYCUV { x = _x, y = _y, colour = _colour, u = _u, v = _v });
		}

		/// <summary>Hands the collected vertices to the renderer and starts empty again.</summary>
		public void End(bool _flush)
		{
			Renderer.Draw(m_vertices.Count, m_texture);
			m_vertices.Clear();
		}
	}

	public enum eRenderState { Src, Src2, Dest, Dest2 }
	public enum eBlendMode { One, SrcAlpha, InverseSrcAlpha }

	public static class States
	{
		public static Dictionary<eRenderState, uint> Current { get; } = new Dictionary<eRenderState, uint>();
		public static void Set(eRenderState _state, uint _value) { Current[_state] = _value; }
	}

	public static class VertexManager
	{
		public static int Flushes { get; private set; }
		public static void Flush() { Flushes++; }
	}

	/// <summary>Shape drawing; each call is counted by the renderer.</summary>
	public static class Scene
	{
		public static void DrawQuad(float _x, float _y, float _w, float _h, Colour _colour, TextureRef _texture) { Renderer.DrawShape(); }
		public static void DrawLine(float _x1, float _y1, float _x2, float _y2, int _width, Colour _colour) { Renderer.DrawShape(); }
		public static void DrawEllipse(float _x, float _y, float _rx, float _ry, int _segments, Colour _colour) { Renderer.DrawShape(); }
		public static void DrawDiamond(float _x, float _y, float _w, float _h, Colour _colour, TextureRef _texture) { Renderer.DrawShape(); }
		public static void DrawBox(float _x, float _y, float _w, float _h, Colour _colour, TextureRef _texture, float _lineWidth) { Renderer.DrawShape(); }
		public static void DrawTexturedQuadRegion(TextureRef _texture, rect _area, rect _source) { Renderer.DrawShape(); }
	}
}
