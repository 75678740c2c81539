/*
 * Holds one playable level. It reads a text grid in which each character becomes a tile, an item,
 * a box, the exit or the player start, and then updates and draws them. Tiles live in a grid
 * indexed [x, y], and cell coordinates turn into pixels by multiplying with tileSize, which is
 * sized so the grid fills the scissor rectangle. Some tiles and boxes are kept in hidden lists and
 * merged into the visible world once the player has eyes. getCollision combines the tile grid and
 * the 2 by 2 boxes into one blocking answer, used here for box gravity and background placement.
 * Dispose unloads every texture loaded through the level's own ContentManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GGJ_Game
{
    /// <summary>
    /// Full is returned for the solid block tiles and Half for the platform tiles. No marks empty
    /// cells. Box is reported by getCollision when an otherwise empty cell is covered by a box.
    /// </summary>
    enum TileBlocking
    {
        Blocking_Full,
        Blocking_No,
        Blocking_Half,
        Blocking_Box,
    }

    class Level : IDisposable
    {
        //Pfade

        public const string LegName = "item/leg";
        public const string ArmName = "item/arm";
        public const string EyeName = "item/eye";
        public const string BrainName = "item/brain";

        public const string BackgroundBox = "stuff/kiste00";
        public const string BackgroundTable = "stuff/tisch00";

        public const string Exit = "stuff/exit";


        private Texture2D backgroundLayers;
        private Player player;
        // Level content.        
        public ContentManager ContentManager
        {
            get { return contentManager; }
            set { contentManager = value; }
        }
        private ContentManager contentManager;
        private GraphicsDevice graphicsDevice;
        private Tile[,] tiles;
        private List<Collectable> collectables = new List<Collectable>();
        /// <summary>
        /// Each box spans 2 by 2 cells from its xPos, yPos corner. Only boxes in this list are seen
        /// by getCollisionWithBox and moved by gravity.
        /// </summary>
        private List<Collectable> boxObjects = new List<Collectable>();
        /// <summary>
        /// Boxes from 'K' cells stay here, outside collision and drawing, until showHiddenBoxes
        /// moves them into boxObjects.
        /// </summary>
        private List<Collectable> hiddenBoxObjects = new List<Collectable>();
        /// <summary>
        /// Tiles from the hidden cell characters go here. showHiddenTiles later writes each one
        /// into the grid at its own position.
        /// </summary>
        private List<Tile> hiddenTiles = new List<Tile>();
        private List<Collectable> backgroundObjects = new List<Collectable>();
        /// <summary>
        /// Number of background objects placeRandomBackgroundObjects tries to place.
        /// </summary>
        private int randomObjects = 6;
        private Random random = new Random();
        private List<string> backgroundObjectNames = new List<string>();
        private List<string> boxesObjectNames = new List<string>();
        /// <summary>
        /// Pixel size of one cell. It is set in loadLevelFile before any tile is created, and every
        /// Tile and Collectable receives it.
        /// </summary>
        public Vector2 tileSize;

        private Collectable exitObject;
        public List<Collectable> Collectables
        {
            get { return collectables; }
        }
        public List<Collectable> BoxObjects
        {
            get { return boxObjects; }
        }
        public Collectable ExitObject
        {
            get { return exitObject; }
        }

        /// <summary>
        /// GetLength(1) is the row count and GetLength(0) the column count, because the grid is
        /// indexed [x, y].
        /// </summary>
        public int LevelHeight
        {
            get { return tiles.GetLength(1); }
        }

        public int LevelWidth
        {
            get { return tiles.GetLength(0); }
        }

        private bool hasReachedExit;
        public bool HasReachedExit
        {
            get { return hasReachedExit; }
            
        }

        private Game_GGJ game;
        public Game_GGJ Game
        {
            get { return game; }
            set {game = value; }
        }

        #region loadLevel

        /// <summary>
        /// The content manager and the name lists must exist before loadLevelFile runs. LoadTile
        /// loads every texture through that manager, and 'k' and 'K' cells ask for a random box
        /// name.
        /// </summary>
        public Level(IServiceProvider serviceProvider, Stream fileStream, int levelIndex, GraphicsDeviceManager graphicsDeviceManager)
        {
            contentManager = new ContentManager(serviceProvider, "Content");
            this.graphicsDevice = graphicsDeviceManager.GraphicsDevice;

            backgroundLayers = contentManager.Load<Texture2D>("screens/background_0");
            fillBackgroundObjectNames();            
            
            loadLevelFile(fileStream);
        }

        private void loadLevelFile(Stream fileStream)
        {
            //Level zelle für zelle einlesen
            int rowWidth;
            List<string> levelRows = new List<string>();
            using (StreamReader streamReader = new StreamReader(fileStream))
            {
                string row = streamReader.ReadLine();
                // The first row's length sets the width, and any later row of another length
                // throws with its 1-based row number, so the grid is always rectangular.
                rowWidth = row.Length;
                while (row != null)
                {
                    levelRows.Add(row);
                    if (row.Length != rowWidth)
                    {
                        throw new Exception(string.Format("Zeilen abstand in zeile {0} unterscheidet sich von den anderen.", levelRows.Count));
                    }
                    row = streamReader.ReadLine();
                }
            }
            tiles = new Tile[rowWidth, levelRows.Count];
            // Cell size is an integer division of the scissor rectangle, dropping any remainder. A
            // 1280 by 720 area with 40 columns and 20 rows gives 32 by 36 pixel cells.
            this.tileSize = new Vector2(graphicsDevice.ScissorRectangle.Width / LevelWidth, graphicsDevice.ScissorRectangle.Height / LevelHeight);

            //Level fühlen
            for (int y = 0; y < LevelHeight; ++y)
            {
                for (int x = 0; x < LevelWidth; ++x)
                {
                    //Linie laden
                    char charType = levelRows[y][x];
                    tiles[x, y] = LoadTile(x, y, charType);
                }
            }
        }

        /// <summary>
        /// Maps one level character to the tile stored in its cell. Digits and '-' return visible
        /// tiles. Their paired symbols put the same tile into hiddenTiles and leave an empty cell
        /// until it is revealed. Item, exit, box and player characters register their object and
        /// fall through to an empty, non-blocking tile, as does any unknown character.
        /// </summary>
        public Tile LoadTile(int x, int y, char charType)
        {
            switch (charType)
            {
                case '9':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA6"), TileBlocking.Blocking_Full, tileSize);
                case ')':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA6"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case '8':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA1"), TileBlocking.Blocking_Full, tileSize);
                case '(':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA1"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case '7':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA6"), TileBlocking.Blocking_Full, tileSize, true);
                case '/':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA6"), TileBlocking.Blocking_Full, tileSize, true));
                    break;
                case '6':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA4"), TileBlocking.Blocking_Full, tileSize);
                case '&':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA4"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case '5':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA0"), TileBlocking.Blocking_Full, tileSize);
                case '%':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA0"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case '4':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA4"), TileBlocking.Blocking_Full, tileSize, true);
                case '$':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA4"), TileBlocking.Blocking_Full, tileSize, true));
                    break;
                case '3':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA5"), TileBlocking.Blocking_Full, tileSize);
                case 'Q':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA5"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case '2':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA2"), TileBlocking.Blocking_Full, tileSize);
                case '"':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA2"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case '1':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA5"), TileBlocking.Blocking_Full, tileSize, true);
                case '!':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA5"), TileBlocking.Blocking_Full, tileSize, true));
                    break;
                case '0':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA3"), TileBlocking.Blocking_Full, tileSize);
                case '=':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/BlockA3"), TileBlocking.Blocking_Full, tileSize));
                    break;
                case 'A':
                    collectables.Add(new Collectable(x, y, ContentManager, Level.LegName, tileSize));
                    break;
                case 'B':
                    collectables.Add(new Collectable(x, y, ContentManager, Level.ArmName, tileSize));
                    break;
                case 'C':
                    collectables.Add(new Collectable(x, y, ContentManager, Level.EyeName, tileSize));
                    break;
                case 'D':
                    collectables.Add(new Collectable(x, y, ContentManager, Level.BrainName, tileSize));
                    break;
                case 'E':
                    // The exit is stored one row above its character, so it sits on top of the
                    // cell marked 'E'.
                    exitObject = new Collectable(x, y-1, ContentManager, Exit, tileSize, 1f, true);
                    break;
                case '_':
                    hiddenTiles.Add(new Tile(x, y, ContentManager.Load<Texture2D>("tiles/PlattformA"), TileBlocking.Blocking_Half, tileSize));
                    break;
                case '-':
                    return new Tile(x, y, ContentManager.Load<Texture2D>("tiles/PlattformA"), TileBlocking.Blocking_Half, tileSize);
                case ':':
                    // ':' loads as a solid BlockA0 block, but its hidden entry is an empty tile,
                    // so revealing the hidden tiles removes that block from the grid.
                    hiddenTiles.Add(new Tile(x, y, null, TileBlocking.Blocking_No, tileSize));
                    goto case '5';
                case 'k':
                    boxObjects.Add(new Collectable(x, y, contentManager, getRandomBoxObjectName(), tileSize, 2f));
                    break;
                case 'K':
                    hiddenBoxObjects.Add(new Collectable(x, y, contentManager, getRandomBoxObjectName(), tileSize, 2f));
                    break;
                case 'p':
                    //hier wird alles in pixel umgerechnet ;D
                    player = new Player(this, new Vector2(x, y) * tileSize);
                    break;
            }
            // Reached by every case that breaks instead of returning, and by any unmatched
            // character.
            return new Tile(x, y, null, TileBlocking.Blocking_No, tileSize);
        }

        private void fillBackgroundObjectNames()
        {
            boxesObjectNames.Add(Level.BackgroundBox);
            boxesObjectNames.Add("stuff/kiste00a");
            boxesObjectNames.Add("stuff/kiste00b");
            boxesObjectNames.Add("stuff/kiste00c");
            boxesObjectNames.Add("stuff/kiste00d");
            boxesObjectNames.Add("stuff/kiste00e");
            boxesObjectNames.Add("stuff/kiste00f");

            backgroundObjectNames.Add(Level.BackgroundTable);
            backgroundObjectNames.Add("stuff/tisch00a");
            backgroundObjectNames.Add("stuff/tisch00b");
            backgroundObjectNames.Add("stuff/tisch00c");
            backgroundObjectNames.Add("stuff/tisch00d");
        }

        /// <summary>
        /// Each of randomObjects objects gets up to 20 random tries and is skipped if none fits. An
        /// object covers 2 by 2 cells, so both cells two rows below its top-left corner must be
        /// Full. For example, posX 5 and posY 3 need solid cells at (5,5) and (6,5). When posY + 2
        /// falls below the grid, getCollision returns Blocking_No and that spot is rejected.
        /// </summary>
        private void placeRandomBackgroundObjects()
        {
            //Random Objekte im Hintergrund platzieren
            for (int i = 0; i < randomObjects;i++ )
            {                
                for (int tries = 0; tries < 20; tries++)
                {
                    // Next(n) returns 0 to n-1, so posX stops at LevelWidth - 3, leaving room for
                    // the second column.
                    int posX = random.Next(LevelWidth - 2);
                    int posY = random.Next(LevelHeight - 1);
                    //teste posX,posYQ darunter ob an der stelle was im weg steht            
                    if (getCollision(posX, posY + 2) == TileBlocking.Blocking_Full && getCollision(posX + 1, posY + 2) == TileBlocking.Blocking_Full)
                    {
                        string objectTexture = getRandomBackgroundObjectName();

                        backgroundObjects.Add(new Collectable(posX, posY, contentManager, objectTexture, tileSize, 2f));
                        //Objekt an die stelle bauen.
                        break;// tries
                    }
                }
            }

        }

        private string getRandomBackgroundObjectName()
        {
            return backgroundObjectNames[random.Next(backgroundObjectNames.Count)];
        }
        private string getRandomBoxObjectName()
        {
            return boxesObjectNames [random.Next(boxesObjectNames.Count)];
        }
        #endregion

        /// <summary>
        /// The player updates first against the current grid and boxes, then items, boxes and the
        /// exit follow. Box gravity runs in half-second steps. lastBoxUpdate gathers elapsed time,
        /// and once it reaches 0.5 it is reset to zero, dropping any excess. Each box then moves
        /// down one cell unless something blocks beneath it.
        /// </summary>
        public void Update(GameTime gameTime, KeyboardState keyboardState)
        {
            lastBoxUpdate += gameTime.ElapsedGameTime.TotalSeconds;

            player.Update(gameTime, keyboardState);

            foreach (Collectable collectable in Collectables)
            {
                collectable.Update(gameTime);
            }
            if (lastBoxUpdate >= 0.5)
            {
                lastBoxUpdate = 0;
                foreach (Collectable boxObject in BoxObjects)
                {
                    boxObject.Update(gameTime);

                    bool stands = false;
                    // Row yPos + 2 lies just under the box, so the box never finds itself. If
                    // either of its two columns finds anything but Blocking_No, the box stands,
                    // and another box below also counts because getCollision reports it as
                    // Blocking_Box.
                    TileBlocking tileBlocking = getCollision(boxObject.xPos, boxObject.yPos + 2);
                    if (tileBlocking == TileBlocking.Blocking_No)
                    {
                        //test rechte seite
                        tileBlocking = getCollision(boxObject.xPos + 1, boxObject.yPos + 2);
                    }
                    if (tileBlocking != TileBlocking.Blocking_No) {
                        stands = true;
                    }


                    if (!stands)
                    {
                        boxObject.yPos++;
                    }
                }
            }



            exitObject.Update(gameTime);

            // This runs every frame while the player has eyes. After the first pass both hidden
            // lists are empty, so later calls change nothing.
            if (player.HasEyes)
            {
                showHiddenBoxes();
                showHiddenTiles();
            }
            if (player.HasReachedExit)
            {
                // Once set, the flag stays true; nothing in this class clears it.
                hasReachedExit = true;
            }
        }

        /// <summary>
        /// Pushes the player's four upgrade flags to the HUD, whose setters add each bar the first
        /// time its flag turns true.
        /// </summary>
        public void UpdateHud(IngameHud ingameHud)
        {
            ingameHud.ShowLeg = player.HasLegs;
            ingameHud.ShowArm = player.HasArms;
            ingameHud.ShowEye = player.HasEyes;
            ingameHud.ShowBrain = player.HasBrain;
        }

        /// <summary>
        /// Boxes moved here take part in collision, drawing and the next gravity step.
        /// </summary>
        private void showHiddenBoxes()
        {
            foreach (Collectable boxCollect in hiddenBoxObjects){                
                boxObjects.Add(boxCollect);
            }         
            //maybe noetig um die alte textur freizugeben
            hiddenBoxObjects.Clear();
        }
        /// <summary>
        /// Each hidden tile replaces whatever its cell held, normally the empty tile LoadTile
        /// returned for it, or the solid block of a ':' cell.
        /// </summary>
        private void showHiddenTiles()
        {
            foreach (Tile tileObject in hiddenTiles)
            {
                tiles[tileObject.xPos, tileObject.yPos] = tileObject;
            }
            //maybe noetig um die alte textur freizugeben
            hiddenTiles.Clear();
        }

        /// <summary>
        /// Unloads every texture loaded through this level's ContentManager, including those of its
        /// tiles, items and boxes, so none of them can be drawn afterwards.
        /// </summary>
        public void Dispose()
        {
            contentManager.Unload();
        }

        /// <summary>
        /// Later draws appear on top. The order is background, tiles, boxes, items and background
        /// objects, then the exit once the player has a brain, and the player last.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(backgroundLayers, Vector2.Zero, Color.White);
            DrawTiles(gameTime, spriteBatch);

            foreach (Collectable boxObject in BoxObjects)
            {
                boxObject.Draw(gameTime, spriteBatch);
            }

            foreach (Collectable collectable in collectables)
            {
                collectable.Draw(gameTime, spriteBatch);
            }

            foreach (Collectable backgroundObject in backgroundObjects)
            {
                backgroundObject.Draw(gameTime, spriteBatch);
            }

            if (player.HasBrain)
            {
                exitObject.Draw(gameTime, spriteBatch,this.tileSize);
            }

            player.Draw(gameTime, spriteBatch);
        }
        /// <summary>
        /// Seconds since the last box gravity step; Update resets it to zero at each step.
        /// </summary>
        double lastBoxUpdate;

        /// <summary>
        /// Cells without a texture, such as empty or item cells, are skipped. Every other cell
        /// fills a tileSize rectangle at its cell position times tileSize and is mirrored when the
        /// tile's flip flag is set.
        /// </summary>
        public void DrawTiles(GameTime gameTime, SpriteBatch spriteBatch)
        {
            for (int y = 0; y < LevelHeight; ++y)
            {
                for (int x = 0; x < LevelWidth; ++x)
                {
                    Tile tile = tiles[x, y];
                    if(tile.Texture != null){
                        //hier wird alles in pixel umgerechnet ;D berechnung fire tiles
                        Vector2 pos = new Vector2(x, y) * tileSize;                        
                        Rectangle tileRectangle = new Rectangle((int)pos.X, (int)pos.Y, (int)tileSize.X, (int)tileSize.Y);
                        SpriteEffects effect = tile.flip? SpriteEffects.FlipHorizontally : SpriteEffects.None;
                        spriteBatch.Draw(tile.Texture, tileRectangle, null, Color.White,0f,Vector2.Zero,effect,0f);
                    }
                }
            }
        }

        /// <summary>
        /// gibt den wert auf der xposition und y position zurück
        /// zurückliefert
        /// </summary>
        public TileBlocking getCollision(int xPos, int yPos)
        {
            // Columns outside the grid count as solid, so the side edges act as walls, while rows
            // above or below it count as empty. Only an empty cell is checked against boxes, so a
            // box over a platform still reports Blocking_Half.
            if (xPos < 0 || xPos >= LevelWidth) return TileBlocking.Blocking_Full;
            if (yPos < 0 || yPos >= LevelHeight) return TileBlocking.Blocking_No;
            TileBlocking tileBlocking = tiles[xPos, yPos].TileBlockingType;

            if (tileBlocking == TileBlocking.Blocking_No)
            {
                Collectable boxObject = getCollisionWithBox(xPos, yPos);
                if (boxObject != null) {
                    tileBlocking = TileBlocking.Blocking_Box;
                }
            }

            return tileBlocking;
        }
        /// <summary>
        /// Matches an item or the exit by exact cell. Items are tested first, and the first match
        /// wins.
        /// </summary>
        public Collectable getCollisionWithCollectable(int xPos, int yPos)
        {            
            foreach (Collectable collectable in collectables)
            {
                if (collectable.xPos == xPos && collectable.yPos == yPos)
                {
                    return collectable;
                }
            }
            //zum exit testen
            if(exitObject.xPos == xPos && exitObject.yPos == yPos)
            {
                return exitObject;
            }
            return null;
        }

        /// <summary>
        /// A box covers its corner cell and the cells one step right and down. Cell (4,7) therefore
        /// matches boxes with corners (3,6), (4,6), (3,7) or (4,7), and the first such box in the
        /// list is returned.
        /// </summary>
        public Collectable getCollisionWithBox(int xPos, int yPos)
        {
            foreach (Collectable collectable in boxObjects)
            {
                if (collectable.xPos == xPos || collectable.xPos + 1 == xPos)
                {
                    if (collectable.yPos == yPos || collectable.yPos + 1 == yPos)
                    {
                        return collectable;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Gibt den Bereich in Pixeln
        /// </summary>
        public Rectangle getBounds(int xPos, int yPos)
        {
            // tileSize is truncated to int before scaling. Cell (2,3) with 32 by 36 cells gives
            // the rectangle (64, 108, 32, 36).
            return new Rectangle(xPos * (int)tileSize.X, yPos * (int)tileSize.Y, (int)tileSize.X, (int)tileSize.Y);
        }
    }
}
