/*
 * Advances and draws a looping flip-book animation from a SpriteSheet whose frames sit side by
 * side in one row. PlayAnimation picks the sheet and either resets or copies the frame clock.
 * Update moves the clock forward by elapsed game time, and Draw cuts the current frame out of the
 * texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GGJ_Game
{
    /// <summary>
    /// Flip book animation player class
    /// </summary>
    class AnimationPlayer
    {
        /// <summary>
        /// Flip book, consist of an image
        /// and the number of frames within the
        /// image.
        /// </summary>
        SpriteSheet spriteSheet;
        public int currentFrame;
        public float timeInFrame;

        public AnimationPlayer()
        {
            this.currentFrame = 0;
            this.timeInFrame = 0f;
            this.spriteSheet = null;
        }

        /// <summary>
        /// Calling this again with the sheet already playing returns early, so the frame clock
        /// keeps running instead of restarting. Passing syncToThis copies another player's frame
        /// and time so the two stay in step.
        /// </summary>
        public void PlayAnimation(SpriteSheet spriteSheet, AnimationPlayer syncToThis = null)
        {
            if (this.spriteSheet == spriteSheet) return;                        
            this.spriteSheet = spriteSheet;
            if (syncToThis != null)
            {
                this.currentFrame = syncToThis.currentFrame;
                this.timeInFrame = syncToThis.timeInFrame;
            }
            else
            {
                this.currentFrame = 0;
                this.timeInFrame = 0f;
            }
        }

        public void Update(GameTime gameTime)
        {
            this.timeInFrame += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (this.spriteSheet == null) return;
            // The loop can advance several frames in one call. With FrameTime 0.1 and 0.25 s
            // accumulated, it advances two frames and leaves 0.05, wrapping to frame 0 after the
            // last frame.
            while (timeInFrame > spriteSheet.FrameTime)
            {
                this.timeInFrame -= spriteSheet.FrameTime;
                this.currentFrame++;
                if (this.currentFrame > spriteSheet.FrameCount() - 1)
                {                    
                    this.currentFrame = 0;
                }
            }
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, Vector2 position, SpriteEffects effects)
        {
            if (spriteSheet == null) return;
            // Frames are squares whose side is the texture height, so frame 3 of a 32-pixel-high
            // sheet starts at x = 96.
            Rectangle subRect = new Rectangle(currentFrame * spriteSheet.Texture.Height, 0, spriteSheet.Texture.Height, spriteSheet.Texture.Height);
            spriteBatch.Draw(spriteSheet.Texture, position, subRect, Color.White, 0f, Orgin, 1f, effects, 0f);
        }
        public Vector2 Orgin
        {
            // The origin is the bottom centre of a frame, so position marks the spot the sprite
            // stands on.
            get { return new Vector2(spriteSheet.FrameWidth() / 2f, spriteSheet.FrameHeight()); }
        } 
    }
}
