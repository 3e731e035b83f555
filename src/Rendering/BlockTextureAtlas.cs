/*
 * Packs block textures into one 512x512 GPU texture laid out as an 8x8 grid of 64-pixel tiles, and
 * answers name-to-region lookups against it. LoadAndBuild scans a folder tree for PNGs and loads
 * them into _loadedTextures alongside any procedurally registered textures. BuildAtlas then
 * resamples each texture into its own tile and records its rectangle. Tile 0 is reserved as a
 * fallback that missing, empty and unknown names resolve to, and Dispose releases the atlas
 * together with every texture held in _loadedTextures.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.IO;

namespace StarmadeRemake.Rendering
{
    public class BlockTextureAtlas : System.IDisposable
    {
        private readonly GraphicsDevice _device;
        private Texture2D? _atlas;
        private readonly Dictionary<string, Rectangle> _textureRegions = new();
        private readonly Dictionary<string, Texture2D> _loadedTextures = new();
        
        /// <summary>
        /// 512 / 64 gives 8 tiles per row and 64 tiles in all, of which 63 remain for textures
        /// after the fallback tile.
        /// </summary>
        private const int ATLAS_SIZE = 512;
        private const int TILE_SIZE = 64;
        
        public Texture2D Atlas => _atlas ?? throw new System.InvalidOperationException("Atlas not built yet");
        public int TileSize => TILE_SIZE;
        
        private Rectangle _fallbackRegion;

        public BlockTextureAtlas(GraphicsDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Files are read from disk relative to the application base directory. A file that fails
        /// to open or decode is skipped without any error, and a missing folder leaves only the
        /// registered textures to pack.
        /// </summary>
        public void LoadAndBuild(ContentManager content, string texturesPath = "Content/Textures")
        {
            var texturesToLoad = new List<(string name, string path)>();
            
            var fullPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, texturesPath);
            if (Directory.Exists(fullPath))
            {
                ScanTextureDirectory(fullPath, fullPath, texturesToLoad);
            }
            
            foreach (var (name, path) in texturesToLoad)
            {
                try
                {
                    using var fileStream = File.OpenRead(path);
                    var texture = Texture2D.FromStream(_device, fileStream);
                    
                    // A name already present, from a registered texture or an earlier load, is
                    // replaced, and the old texture is disposed first.
                    if (_loadedTextures.TryGetValue(name, out var existing))
                        existing.Dispose();
                    
                    _loadedTextures[name] = texture;
                }
                catch (System.Exception)
                {
                }
            }
            
            BuildAtlas();
        }

        /// <summary>
        /// This only reaches the atlas if it is called before LoadAndBuild, because the tile grid
        /// is built once at the end of that method. Dispose later disposes this texture along with
        /// the loaded ones.
        /// </summary>
        public void RegisterProceduralTexture(string name, Texture2D texture)
        {
            _loadedTextures[name] = texture;
        }

        private void ScanTextureDirectory(string baseDir, string currentDir, List<(string name, string path)> results)
        {
            var files = Directory.GetFiles(currentDir, "*.png");
            foreach (var file in files)
            {
                var relativePath = Path.GetRelativePath(baseDir, file);
                // Names are paths relative to the root, without extension and with forward
                // slashes, e.g. root/blocks/stone.png becomes "blocks/stone".
                var name = Path.ChangeExtension(relativePath, null).Replace('\\', '/');
                results.Add((name, file));
            }
            
            var subDirs = Directory.GetDirectories(currentDir);
            foreach (var subDir in subDirs)
            {
                ScanTextureDirectory(baseDir, subDir, results);
            }
        }

        private void BuildAtlas()
        {
            _atlas = new Texture2D(_device, ATLAS_SIZE, ATLAS_SIZE);
            
            var atlasData = new Color[ATLAS_SIZE * ATLAS_SIZE];
            // Every pixel starts as Color(255, 0, 255), so the fallback tile and any unused tiles
            // show that colour.
            for (int i = 0; i < atlasData.Length; i++)
                atlasData[i] = new Color(255, 0, 255);
            
            int tilesPerRow = ATLAS_SIZE / TILE_SIZE;
            int currentTile = 0;
            
            _fallbackRegion = new Rectangle(0, 0, TILE_SIZE, TILE_SIZE);
            currentTile++;
            
            foreach (var (name, texture) in _loadedTextures)
            {
                // Textures beyond the 63rd get no region, so their names resolve to the fallback
                // tile. Which textures are left out depends on the dictionary's enumeration order.
                if (currentTile >= tilesPerRow * tilesPerRow) break;
                
                // Tile index to grid position, e.g. tile 10 is column 10 % 8 = 2 and row 10 / 8 =
                // 1, at pixel (128, 64).
                int tileX = currentTile % tilesPerRow;
                int tileY = currentTile / tilesPerRow;
                int pixelX = tileX * TILE_SIZE;
                int pixelY = tileY * TILE_SIZE;
                
                var texData = new Color[texture.Width * texture.Height];
                texture.GetData(texData);
                
                CopyTextureToAtlas(texData, texture.Width, texture.Height,
                    atlasData, pixelX, pixelY, TILE_SIZE);
                
                _textureRegions[name] = new Rectangle(pixelX, pixelY, TILE_SIZE, TILE_SIZE);
                currentTile++;
            }
            
            _atlas.SetData(atlasData);
        }

        private void CopyTextureToAtlas(Color[] source, int srcWidth, int srcHeight,
            Color[] dest, int destX, int destY, int destSize)
        {
            for (int y = 0; y < destSize; y++)
            {
                for (int x = 0; x < destSize; x++)
                {
                    // Nearest-neighbour resampling to 64x64. For a 16-pixel source, x = 63 maps to
                    // 63/64*16 = 15.75, which truncates to 15, so each source pixel fills a 4x4
                    // block. The clamps keep float rounding inside the source bounds.
                    int srcX = (int)((float)x / destSize * srcWidth);
                    int srcY = (int)((float)y / destSize * srcHeight);
                    
                    srcX = System.Math.Clamp(srcX, 0, srcWidth - 1);
                    srcY = System.Math.Clamp(srcY, 0, srcHeight - 1);
                    
                    int srcIdx = srcY * srcWidth + srcX;
                    int destIdx = (destY + y) * ATLAS_SIZE + (destX + x);
                    
                    dest[destIdx] = source[srcIdx];
                }
            }
        }

        /// <summary>
        /// Returns pixel coordinates in the atlas, not normalised UVs. Null, empty and unknown
        /// names all give the fallback tile.
        /// </summary>
        public Rectangle GetTextureRegion(string? textureName)
        {
            if (string.IsNullOrEmpty(textureName))
                return _fallbackRegion;
            
            return _textureRegions.TryGetValue(textureName, out var region) ? region : _fallbackRegion;
        }

        public Rectangle[] GetFaceRegions(BlockFaceTextures? faceTextures)
        {
            var regions = new Rectangle[6];
            for (int i = 0; i < 6; i++)
            {
                var texName = faceTextures?.Faces[i];
                regions[i] = GetTextureRegion(texName);
            }
            return regions;
        }

        public bool HasTexture(string textureName) => _textureRegions.ContainsKey(textureName);

        public System.Collections.Generic.IEnumerable<string> GetAllTextureNames() => _textureRegions.Keys;

        public void Dispose()
        {
            _atlas?.Dispose();
            foreach (var tex in _loadedTextures.Values)
                tex.Dispose();
            _loadedTextures.Clear();
        }
    }
}
