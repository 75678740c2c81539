#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System;
#endregion

namespace GGJ_Game
{
    /// <summary>
    /// Our fearless adventurer!
    /// </summary>
    class Player
    {
        #region Constant Values
            // Constant for controling vertical movement
            private const float GravityAcceleration = 3200.0f;

            // Constants for controlling Air movement
            private const float airDragFactor = 0.6f;

            // Constants for controlling vertical movement
            private const float MaxJumpTime = 0.35f;
            private const float JumpLaunchVelocity = -3600.0f;
            private const float MaxFallSpeed = 500.0f;
            private const float JumpControlPower = 0.14f; 

            // Constants for attacking
            private const float TimePerAttack = 0.5f;  // seconds
        #endregion

        #region Properties

        // Physics state
        public Vector2 Position { get { return position; } set { position = value; } }
        private Vector2 position;
        private Vector2 floatingPosition;
        public Vector2 Velocity { get { return velocity; } set { velocity = value; } }
        private Vector2 velocity;

        // hasLegs
        public bool HasLegs
        {
            get
            {
                return this.hasLegs;
            }
        }

        /*
         * Example:
         * bool hasLegs = false;
         * 
         * Assuming a player has a legs the function will be executed:
         * switchHasLegs(true);
         * 
         * This is NOT the same as:
         * hasLegs = true;
         * 
         * Because the function does more than just changing a value. 
         */
        private void switchHasLegs(bool newHasLegs)
        {
            if (newHasLegs == true) //assuming the player has legs..
            {
                // With legs, acceleration and top speed are doubled compared with crawling. Only
                // the legged state can jump, as ApplyJump checks hasLegs.
                this.moveAccelleration = 6000.0f;
                this.maxMovementSpeed = 200.0f;
                this.groundFrictionFactor = 1.9f;
                this.linearDrag = 620.0f;

                // With legs the box is half the idle frame wide, centred, at full height. For a
                // 64×64 frame that gives width 32, offsetX 16, height 64, offsetY 0.
                int collisionWidth = (int)(this.idleAnimation.FrameWidth() * 0.5);
                int offsetX = (this.idleAnimation.FrameWidth() - collisionWidth) / 2;
                int collisionHeight = this.idleAnimation.FrameHeight();
                int offsetY = this.idleAnimation.FrameHeight() - collisionHeight;

                //set collision offset
                this.collisionOffset = new Rectangle(offsetX, offsetY, collisionWidth, collisionHeight);
            }
            else
            {
                this.moveAccelleration = 3000.0f;
                this.maxMovementSpeed = 100.0f;
                this.groundFrictionFactor = 1.7f;
                this.linearDrag = 620.0f;

                // Crawling uses a box 0.8 of the frame wide and half as tall, resting on the
                // frame's bottom. For a 64×64 frame that gives width 51, offsetX 6, height 32,
                // offsetY 32.
                int _collisionWidth = (int)(this.crawlIdleAnimation.FrameWidth() * 0.8);
                int _offsetX = (this.crawlIdleAnimation.FrameWidth() - _collisionWidth) / 2;
                int _collisionHeight = (int)(this.crawlIdleAnimation.FrameHeight() * 0.5);;
                int _offsetY = this.crawlIdleAnimation.FrameHeight() - _collisionHeight;

                //set collision offset
                this.collisionOffset = new Rectangle(_offsetX, _offsetY, _collisionWidth, _collisionHeight);
            }

            //overwrite current value
            this.hasLegs = newHasLegs; // this needs to be the last line of this function!
        }

        // hasEyes
        public bool HasEyes
        {
            get
            {
                return this.hasEyes;
            }
        }

        private void switchHasEyes(bool newHasEyes)
        {
            this.hasEyes = newHasEyes;
        }

        // hasArms
        public bool HasArms
        {
            get
            {
                return this.hasArms;
            }
        }

        private void switchHasArms(bool newHasArms)
        {
            this.hasArms = newHasArms;
        }

        // hasBrain
        public bool HasBrain
        {
            get
            {
                return this.hasBrain;
            }
        }

        private void switchHasBrains(bool newHasBrains)
        {
            this.hasBrain = newHasBrains;
        }

        // isAttacking
        public bool IsAttacking
        {
            get
            {
                return isAttacking;
            }
            set
            {
                isAttacking = value;
            }
        }

        public bool IsOnGround
        {
            get
            {
                return isOnGround;
            }
        }

        public bool HasReachedExit
        {
            get { return hasReachedExit; }
        }
        #endregion

        // Player collsion shape
        public Rectangle CollisionBox
        {
            get
            {
                // Position is the sprite's anchor point. Subtracting the animation origin gives
                // the frame's top-left, and collisionOffset then places the box inside the frame.
                int left = (int)Math.Round(Position.X - animationPlayer.Orgin.X) + collisionOffset.X;
                int top = (int)Math.Round(Position.Y - animationPlayer.Orgin.Y) + collisionOffset.Y;

                return new Rectangle(left, top, collisionOffset.Width, collisionOffset.Height);
            }
        }

        // Debugging (X-Damping)
        string dampingDebugString = "";

        // Animations
        private SpriteSheet idleAnimation;
        private SpriteSheet idleArmAnimation;
        private SpriteSheet idleBrainAnimation;
        private SpriteSheet idleEyeAnimation;

        private SpriteSheet crawlAnimation;
        private SpriteSheet crawlArmAnimation;
        private SpriteSheet crawlEyeAnimation;
        private SpriteSheet crawlBrainAnimation;
        private SpriteSheet crawlAttackAnimation;
        private SpriteSheet crawlAttackEyeAnimation;
        private SpriteSheet crawlAttackBrainAnimation;

        private SpriteSheet crawlIdleAnimation;
        private SpriteSheet crawlIdleArmAnimation;
        private SpriteSheet crawlIdleEyeAnimation;
        private SpriteSheet crawlIdleBrainAnimation;

        private SpriteSheet runAnimation;
        private SpriteSheet runArmAnimation;
        private SpriteSheet runBrainAnimation;
        private SpriteSheet runEyeAnimation;

        private SpriteSheet jumpAnimation;
        private SpriteSheet jumpArmAnimation;
        private SpriteSheet jumpBrainAnimation;
        private SpriteSheet jumpEyeAnimation;

        private SpriteSheet meeleAttackAnimation;
        private SpriteSheet meeleAttackBrainAnimation;
        private SpriteSheet meeleAttackEyeAnimation;
        private AnimationPlayer animationPlayer;
        private AnimationPlayer animationPlayerArm;
        private AnimationPlayer animationPlayerBrain;
        private AnimationPlayer animationPlayerEye;

        // Sounds
        private SoundEffect jumpSound;
        private SoundEffect hitSound;
        private SoundEffect moveSound;
        private SoundEffect crawlSound;
        private SoundEffect itemPickupSound; 

        private SoundEffectInstance jumpSoundInst;
        private SoundEffectInstance hitSoundInst;
        private SoundEffectInstance moveSoundInst;
        private SoundEffectInstance crawlSoundInst;
        private SoundEffectInstance itemPickupSoundInst;

        // Meta/stats
        private float moveAccelleration;
        private float maxMovementSpeed;
        private float groundFrictionFactor;
        private float linearDrag;
        private SpriteFont hudFont;

        // Input
        private float movementDirection;
        private float movementAcceleration;
        private bool isAttackingKeyPressed;
        private bool isJumping;
        private bool isFallingThroughGround;
        private bool wasJumping; 
        private float jumpTime;
        private float attackTime;
        private bool attackToRight;


        // Player state
        private bool hasLegs;
        private bool hasEyes;
        private bool hasArms;
        private bool hasBrain;

        private bool isAttacking;
        private bool isOnGround;

        private Level level;
        private bool hasReachedExit;

        // collision rectangle offset
        private Rectangle collisionOffset;

        // bottom of the collision box at the previous collision check
        private float previousBottom;

        #region CONSTUCTOR & INIT

        /// <summary>
        /// Constructors a new player.
        /// </summary>
        public Player(Level level, Vector2 position)
        {
            this.level = level;

            // Load idle
            idleAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/idle"), 0.10f, true);
            idleArmAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/idle_arm"), 0.10f, true);
            idleBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/idle_brain"), 0.10f, true);
            idleEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/idle_eye"), 0.10f, true);
            
            // Load crawl
            crawlAttackAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_attack"), 1.0f / 12f, false); // attack using crawl
            crawlAttackEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_attack_eye"), 1.0f / 12f, false);
            crawlAttackBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_attack_brain"), 1.0f / 12f, false);
            
            crawlAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl"), 0.10f, true);
            crawlArmAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_arm"), 0.10f, true);
            crawlEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_eye"), 0.10f, true);
            crawlBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_brain"), 0.10f, true);
            
            crawlIdleAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_idle"), 0.10f, true);
            crawlIdleArmAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_idle_arm"), 0.10f, true);
            crawlIdleEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_idle_eye"), 0.10f, true);
            crawlIdleBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/crawl_idle_brain"), 0.10f, true);
            
            //Load run
            runAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/run"), 0.10f, true);
            runArmAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/run_arm"), 0.10f, true);
            runBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/run_brain"), 0.10f, true);
            runEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/run_eye"), 0.10f, true);
            
            //Load jump
            jumpAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/jump"), 0.10f, true);
            jumpArmAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/jump_arm"), 0.10f, true);
            jumpBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/jump_brain"), 0.10f, true);
            jumpEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/jump_eye"), 0.10f, true);
            
            // Load Meele Attack
            meeleAttackAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/attack"), 1.0f / 18f, false);
            meeleAttackBrainAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/attack_brain"), 1.0f / 18f, false);
            meeleAttackEyeAnimation = new SpriteSheet(level.ContentManager.Load<Texture2D>("player/attack_eye"), 1.0f / 18f, false);
            
            // set default animations
            animationPlayer = new AnimationPlayer();
            animationPlayerArm = new AnimationPlayer();
            animationPlayerBrain = new AnimationPlayer();
            animationPlayerEye = new AnimationPlayer();

            // init sounds
            jumpSound = level.ContentManager.Load<SoundEffect>("sound/jump");
            itemPickupSound = level.ContentManager.Load<SoundEffect>("sound/itemPickup");
            hitSound = level.ContentManager.Load<SoundEffect>("sound/hit");
            moveSound = level.ContentManager.Load<SoundEffect>("sound/move");
            crawlSound = level.ContentManager.Load<SoundEffect>("sound/crawl");

            jumpSoundInst = jumpSound.CreateInstance();
            jumpSoundInst.IsLooped = false;

            // adjust volume
            jumpSoundInst.Volume = 0.45f;

            // item pickup
            itemPickupSoundInst = itemPickupSound.CreateInstance();
            itemPickupSoundInst.IsLooped = false;

            // adjust volume
            itemPickupSoundInst.Volume = 0.8f;

            // hit
            hitSoundInst = hitSound.CreateInstance();
            hitSoundInst.IsLooped = false;

            // adjust volume
            hitSoundInst.Volume = 0.8f;

            // move
            moveSoundInst = moveSound.CreateInstance();
            // Move and crawl loops are started and stopped from ApplyPhysics each frame to match
            // the speed and whether the player has legs.
            moveSoundInst.IsLooped = true;

            // adjust volume
            moveSoundInst.Volume = 1.0f;

            // crawl
            crawlSoundInst = crawlSound.CreateInstance();
            crawlSoundInst.IsLooped = true;

            // adjust volume
            crawlSoundInst.Volume = 0.55f;

            // loads props
            this.Reset(position);
            hudFont = level.ContentManager.Load<SpriteFont>("font/SpriteFont1");
        }

        #endregion


        #region Update

        /// <summary>
        /// Updates the player.
        /// </summary>
        public void Update(GameTime gameTime, KeyboardState keyboardState)
        {
            HandleInput(keyboardState);

            //If player has reached the exit, move him to the center of the exit
            if (hasReachedExit)
            {
                // Runs after HandleInput and overwrites movementAcceleration, so keyboard steering
                // is ignored once the exit has been reached.
                DragPlayerToExit();
            }

            ApplyPhysics(gameTime);
            HandleAttack(gameTime);

            //Animations upadtes:
            animationPlayer.Update(gameTime);
            animationPlayerArm.Update(gameTime);
            animationPlayerBrain.Update(gameTime);
            animationPlayerEye.Update(gameTime);

            // Chosen after physics, so isOnGround reflects this frame's collisions. When airborne
            // and not attacking, no branch applies and the jump animation set in ApplyJump stays.
            if (isAttacking)
            {

                if (hasLegs)
                {
                    animationPlayer.PlayAnimation(meeleAttackAnimation);

                    // play second animation
                    if (hasArms)
                    {
                        animationPlayerArm.PlayAnimation();
                    }

                    if (hasBrain)
                    {
                        animationPlayerBrain.PlayAnimation(meeleAttackBrainAnimation, animationPlayer);
                    }

                    if (hasEyes)
                    {
                        animationPlayerEye.PlayAnimation(meeleAttackEyeAnimation, animationPlayer);
                    }
                }
                else
                {
                    animationPlayer.PlayAnimation(crawlAttackAnimation);

                    // play second animation
                    if (hasArms)
                    {
                        animationPlayerArm.PlayAnimation();
                    }

                    if (hasBrain)
                    {
                        animationPlayerBrain.PlayAnimation(crawlAttackBrainAnimation, animationPlayer);
                    }

                    if (hasEyes)
                    {
                        animationPlayerEye.PlayAnimation(crawlAttackEyeAnimation, animationPlayer);
                    }
                    
                }

            }
            else if (isOnGround)
            {
                // use animation ...
                if (Math.Abs(Velocity.X) > 0.02f)
                {

                    if (hasLegs)
                    {
                        animationPlayer.PlayAnimation(runAnimation);

                        // play second animation

                        if (hasArms)
                        {
                            animationPlayerArm.PlayAnimation(runArmAnimation);
                        }

                        if (hasBrain)
                        {
                            animationPlayerBrain.PlayAnimation(runBrainAnimation);
                        }

                        if (hasEyes)
                        {
                            animationPlayerEye.PlayAnimation(runEyeAnimation);
                        }
                    }
                    else // crawl
                    {
                        animationPlayer.PlayAnimation(crawlAnimation);

                        // play second animation

                        if (hasArms)
                        {
                            animationPlayerArm.PlayAnimation(crawlArmAnimation);
                        }

                        if (hasBrain)
                        {
                            animationPlayerBrain.PlayAnimation(crawlBrainAnimation);
                        }

                        if (hasEyes)
                        {
                            animationPlayerEye.PlayAnimation(crawlEyeAnimation);
                        }
                    }

                        
                }
                else
                {
                    // use animation
                    if (hasLegs)
                    {
                        animationPlayer.PlayAnimation(idleAnimation);

                        
                        if (hasArms)
                        {
                            animationPlayerArm.PlayAnimation(idleArmAnimation);
                        }

                        if (hasBrain)
                        {
                            animationPlayerBrain.PlayAnimation(idleBrainAnimation);
                        }

                        if (hasEyes)
                        {
                            animationPlayerEye.PlayAnimation(idleEyeAnimation);
                        }
                    }
                    else
                    {
                        animationPlayer.PlayAnimation(crawlIdleAnimation);

                        
                        if (hasArms)
                        {
                            animationPlayerArm.PlayAnimation(crawlIdleArmAnimation);
                        }

                        if (hasBrain)
                        {
                            animationPlayerBrain.PlayAnimation(crawlIdleBrainAnimation);
                        }

                        if (hasEyes)
                        {
                            animationPlayerEye.PlayAnimation(crawlIdleEyeAnimation);
                        }
                    }

                }

            }

            this.isJumping = false;
        }

        #endregion

        #region Input handling

        /// <summary>
        /// Gets player horizontal movement and jump commands from input.
        /// </summary>
        public void HandleInput(KeyboardState keyboardState)
        {
            // Get analog horizontal movement.
            movementAcceleration = 0.0f;

            // Left wins when both directions are held, because the else-if never checks Right.
            if (keyboardState.IsKeyDown(Keys.Left) || keyboardState.IsKeyDown(Keys.A))
            {
                movementAcceleration += -1.0f;
            }
            else if (keyboardState.IsKeyDown(Keys.Right) || keyboardState.IsKeyDown(Keys.D))
            {
                movementAcceleration += 1.0f;
            }

            isAttackingKeyPressed = keyboardState.IsKeyDown(Keys.LeftControl);

            isJumping = keyboardState.IsKeyDown(Keys.Space) || keyboardState.IsKeyDown(Keys.Up) || keyboardState.IsKeyDown(Keys.W);

            if (    keyboardState.IsKeyDown(Keys.Down) ||
                    keyboardState.IsKeyDown(Keys.S) )
            {
                isFallingThroughGround = true;
            }
            else
            {
                isFallingThroughGround = false;
            }

        }

        #endregion

        #region Physics

        /// <summary>
        /// Updates the player's velocity and position based on input, gravity, etc.
        /// </summary>
        public void ApplyPhysics(GameTime gameTime)
        {
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Taken from the unrounded position before this frame's move. The zero-velocity checks
            // at the end compare the rounded, collision-corrected Position against it.
            Vector2 previousPosition = floatingPosition;
            float prevVelocityX = velocity.X; // debug

            // Base velocity is a combination of horizontal movement control and
            // acceleration downward due to gravity.
            velocity.X += movementAcceleration * elapsed * moveAccelleration * groundFrictionFactor;
            // Clamped before ApplyJump, so the -3600 launch value set there is not limited by
            // MaxFallSpeed during the ascent.
            velocity.Y = MathHelper.Clamp(velocity.Y + elapsed * GravityAcceleration, -MaxFallSpeed, MaxFallSpeed);

            ApplyJump(gameTime);

            // air & ground friction:
            double frictionExp = -(gameTime.ElapsedGameTime.TotalSeconds);

            if (isOnGround)
            {
                frictionExp *= groundFrictionFactor;
            }
            else
            {
                frictionExp *= airDragFactor;
            }

            // Exponential decay that does not depend on frame rate. At 60 fps the ground keeps
            // exp(-1.9 / 60), about 0.969, of the speed per frame, and the air keeps about 0.990.
            float friction = (float)Math.Exp(frictionExp);

            velocity.X *= friction;

            // look where the player moves
            if (velocity.X < 0)
            {
                movementDirection = -1.0f;
            }
            else if (velocity.X > 0)
            {
                movementDirection = 1.0f;
            }

            // sound stuff

            if (velocity.X != 0.0f)
            {
                if (hasLegs)
                {
                    if(this.moveSoundInst != null){
                        this.moveSoundInst.Play();
                    }

                    if(this.crawlSoundInst != null){
                        this.crawlSoundInst.Stop();
                    }
                }
                else
                {
                    if (this.crawlSoundInst != null)
                    {
                        this.crawlSoundInst.Play();
                    }

                    if(this.moveSoundInst != null){
                        this.moveSoundInst.Stop();
                    }
                    
                }
            }
            else
            {
                // Stop sounds
                if (this.moveSoundInst != null)
                {
                    this.moveSoundInst.Stop();
                }

                if (this.crawlSoundInst != null)
                {
                    this.crawlSoundInst.Stop();
                }
            }

            // has to be implemented, because speed is not reduced by friction if characters is in air.
            if (movementAcceleration == 0)
            {
                // Constant deceleration of 620 px/s² (about 10.3 px/s per frame at 60 fps) against
                // the last facing, applied only without input.
                float deltaX = linearDrag * elapsed * movementDirection;

                // Snapping to zero when the step is larger than the speed keeps the drag from
                // reversing the direction of travel.
                if (Math.Abs(deltaX) >= Math.Abs(velocity.X))
                {
                    velocity.X = 0;
                }
                else
                {
                    velocity.X -= deltaX;
                }
            }

            

            //cap maximum speed:
            velocity.X = MathHelper.Clamp(velocity.X, -maxMovementSpeed, maxMovementSpeed);

            // debug
            dampingDebugString = "" + (prevVelocityX - velocity.X);

            // Apply velocity.
            floatingPosition += velocity * elapsed;
            // floatingPosition keeps the fractional movement between frames. Position is rounded
            // to whole pixels for drawing and collision. Without the float copy, a move under half
            // a pixel per frame would be lost every frame.
            Position = new Vector2((float)Math.Round(floatingPosition.X), (float)Math.Round(floatingPosition.Y));

            // If the player is now colliding with the level, separate them.
            CheckCollision(Position);

            // If the collision stopped us from moving, reset the velocity to zero.
            if (position.X == previousPosition.X)
                velocity.X = 0;

            // While standing, gravity adds to velocity.Y each frame and collision pushes the
            // player back to the same row. Clearing it here stops the fall speed from building up
            // to MaxFallSpeed while grounded.
            if (position.Y == previousPosition.Y)
                velocity.Y = 0;
        }

        /// <summary>
        /// Calculates the Y velocity accounting for jumping and
        /// animates accordingly.
        /// </summary>
        /// <remarks>
        /// During the accent of a jump, the Y velocity is completely
        /// overridden by a power curve. During the decent, gravity takes
        /// over. The jump velocity is controlled by the jumpTime field
        /// which measures time into the accent of the current jump.
        /// </remarks>
        /// <param name="gameTime">
        /// Provides a snapshot of timing values.
        /// </param>
        private void ApplyJump(GameTime gameTime)
        {
            if (hasLegs)
            {
                // jump
                if (isJumping)
                {
                    // Begin or continue a jump
                    if ((!wasJumping && isOnGround) || jumpTime > 0.0f)
                    {
                        //first time jumping? start sound
                        if (jumpTime == 0.0f)
                        {
                            this.jumpSoundInst.Play();
                        }

                        jumpTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

                        // set animation
                        animationPlayer.PlayAnimation(jumpAnimation);

                        // play second animation
                        if (hasArms)
                        {
                            animationPlayerArm.PlayAnimation(jumpArmAnimation);
                        }

                        if (hasBrain)
                        {
                            animationPlayerBrain.PlayAnimation(jumpBrainAnimation);
                        }

                        if (hasEyes)
                        {
                            animationPlayerEye.PlayAnimation(jumpEyeAnimation);
                        }
                    }

                    // If we are in the ascent of the jump
                    if (0.0f < jumpTime && jumpTime <= MaxJumpTime)
                    {
                        // Fully override the vertical velocity with a power curve that gives players more control over the top of the jump
                        velocity.Y = JumpLaunchVelocity * (1.0f - (float)Math.Pow(jumpTime / MaxJumpTime, JumpControlPower));
                    }
                    else
                    {
                        // Reached the apex of the jump
                        jumpTime = 0.0f;
                    }

                }
                else // not jumping
                {
                    // Reset the jump time, we have reached the end of the jump
                    jumpTime = 0.0f;
                }
            } else { // no legs, no jump
                jumpTime = 0.0f;
            }

            // Must be recorded after the start test above, or the press edge would never be seen.
            wasJumping = isJumping;
        }

        /// <summary>
        /// Detects and resolves all collisions between the player and his neighboring
        /// tiles.
        /// </summary>
        /// <param name="newPosition">
        /// The player's position.
        /// </param>
        private void CheckCollision(Vector2 newPosition)
        {
            //get copy of collision box
            Rectangle collisionBox = this.CollisionBox;

            // get collision box tile boundries
            // offset between tile and collission box:
            int left = (int)Math.Floor(collisionBox.Left / level.tileSize.X);
            // Tile range covered by the box. Subtracting one after Ceiling keeps an edge lying
            // exactly on a tile boundary out of the next tile. With 32-pixel tiles, Left 40 and
            // Right 72 give columns 1 to 2; Right 64 gives columns 1 to 1.
            int right = (int)Math.Ceiling(collisionBox.Right / level.tileSize.X) - 1;
            int top = (int)Math.Floor(collisionBox.Top / level.tileSize.Y);
            int bottom = (int)Math.Ceiling(collisionBox.Bottom / level.tileSize.Y) - 1;

            // Cleared on every check and set again only by a landing in this pass. Walking off an
            // edge therefore makes the player airborne on the next frame.
            isOnGround = false;

            // For each potentially colliding tile,
            for (int x = left; x <= right; ++x)
            {
                for (int y = top; y <= bottom; ++y)
                {
                    // If this tile is collidable
                    TileBlocking collision = level.getCollision(x, y);
                    if (collision != TileBlocking.Blocking_No)
                    {
                        // Determine collision depth (with direction) and magnitude
                        Rectangle tileBounds = level.getBounds(x, y);

                        Vector2 depth = collisionBox.GetIntersectionDepth(tileBounds);

                        if (depth != Vector2.Zero)
                        {
                            float absDepthX = Math.Abs(depth.X);
                            float absDepthY = Math.Abs(depth.Y);

                            // Resolve the collision along the shallow axis.
                            if (absDepthY <= absDepthX)
                            {
                                // If we crossed the top of a tile, we are on the ground.
                                if (previousBottom <= tileBounds.Top)
                                { 
                                    // Half tiles act as one-way platforms. Holding down skips the
                                    // landing so the player drops through. Full tiles always count
                                    // as ground.
                                    if (!isFallingThroughGround || collision != TileBlocking.Blocking_Half)
                                    {
                                        isOnGround = true;
                                    }
                                }

                                // Full tiles always push out vertically, including from below.
                                // Half and box tiles push out vertically only once landing has set
                                // isOnGround in this pass.
                                if (collision == TileBlocking.Blocking_Full || isOnGround)
                                {
                                    // Resolve the collision along the Y axis.
                                    Position = new Vector2(position.X, position.Y + depth.Y);

                                    // Perform further collisions with the new bounds along Y axis
                                    floatingPosition = Position;
                                    // Any vertical push-out ends the ascent, including bumping a
                                    // full tile from below, so ApplyJump stops overriding
                                    // velocity.Y.
                                    jumpTime = 0.0f; // player is on ground, no jump

                                    //Recalculate collision box because we have just changed the position
                                    //and we need updated bounds for further collision detection!
                                    collisionBox = CollisionBox;
                                }
                            }
                            else if (collision == TileBlocking.Blocking_Full || collision == TileBlocking.Blocking_Box) // Ignore platforms
                            {
                                // Resolve the collision along the X axis.
                                Position = new Vector2(position.X + depth.X, position.Y);

                                // Perform further collisions with the new bounds along X axis
                                floatingPosition = Position;

                                //Recalculate collision box because we have just changed the position
                                //and we need updated bounds for further collision detection!
                                collisionBox = CollisionBox;
                            }
                        }
                    } // end collision

                    // check collision with item collectables

                    Collectable collectable = level.getCollisionWithCollectable(x, y);

                    if (collectable != null)
                    {
                        bool pickupCollected = false;

                        // item/leg:
                        if (collectable.typeName == "item/leg")
                        {
                            switchHasLegs(true);
                            pickupCollected = true;
                        }
                        // item/arm:
                        if (collectable.typeName == "item/arm")
                        {
                            switchHasArms(true);
                            pickupCollected = true;
                        }
                        // item/eye:
                        if (collectable.typeName == "item/eye")
                        {
                            switchHasEyes(true);
                            pickupCollected = true;
                        }
                        // item/brain:
                        if (collectable.typeName == "item/brain")
                        {
                            switchHasBrains(true);
                            pickupCollected = true;
                        }
                        // end:
                        if (collectable.typeName == "stuff/exit" && hasBrain && hasArms && hasEyes && hasLegs)
                        {
                            hasReachedExit = true;

                            if (level.Game != null)
                                level.Game.playFinishJingle();                      
                        }

                        // collectable has been collected => remove it!
                        if (collectable.typeName != "stuff/exit" || hasReachedExit)
                            level.Collectables.Remove(collectable);

                        // play sound !!

                        if (pickupCollected && this.itemPickupSoundInst != null)
                        {
                            this.itemPickupSoundInst.Play();
                        }
                    }


                }

                
            }

            // update for next collision detection
            this.previousBottom = collisionBox.Bottom;
        }

        /// <summary>
        /// Moves the player to the position of the exit
        /// </summary>
        private void DragPlayerToExit()
        {
            float xPosOfObject = (level.tileSize.X / 2);
            // Centre of the exit tile in pixels. With 32-pixel tiles and xPos 10 this is 10 * 32 +
            // 16 = 336.
            float objectCenterX = (level.ExitObject.xPos * level.tileSize.X) + xPosOfObject;
            float margin = 5.0f;

            // The 5-pixel dead zone stops the player from overshooting the centre and turning back
            // every frame.
            if (objectCenterX + margin < position.X)
            {
                movementAcceleration = -1;
            }
            else if (objectCenterX - margin > position.X)
            {
                movementAcceleration = 1;
            }
            else
            {
                movementAcceleration = 0;
                velocity.X = 0;
            }
        }

        #endregion

        #region HandleAttack

        public void HandleAttack(GameTime gameTime) {

            // start attack
            if (isAttackingKeyPressed && hasArms && attackTime == 0.0f)
            {
                isAttacking = true;
                attackToRight = movementDirection > 0.0f;
            }

            // player is attacking
            if (isAttacking)
            {
                // calculate progress
                attackTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }

            // Boxes are hit only when the 0.5 s swing ends, not when it starts. Any overshoot past
            // TimePerAttack is discarded.
            if (attackTime >= TimePerAttack) // attack has ended
            {
                attackTime = 0.0f;
                isAttacking = false;

                CheckHitForAttack();
            }
        }

        #endregion

        #region CheckHitForAttack

        public void CheckHitForAttack(){

            // get bounding box of attack
            Rectangle attackBounding = calcAttackRectangle();
            
            // get tiles in attacks bounding box
            int left = (int)Math.Floor(attackBounding.Left / level.tileSize.X);
            int right = (int)Math.Ceiling(attackBounding.Right / level.tileSize.X) - 1;
            int top = (int)Math.Floor(attackBounding.Top / level.tileSize.Y);
            int bottom = (int)Math.Ceiling(attackBounding.Bottom / level.tileSize.Y) - 1;

            // loop through tiles
            for (int x = left; x <= right; ++x)
            {
                for (int y = top; y <= bottom; ++y)
                {

                        // check if there is a boxObject at the current position
                        Collectable collectable = level.getCollisionWithBox(x, y);
    
                        // if yes => execute hit
                        if (collectable != null)
                        {
                            if (this.hitSoundInst != null)
                            {
                                this.hitSoundInst.Play();
                            }

                            // Each box found in the covered tiles is removed, and the hit sound is
                            // started once for each.
                            level.BoxObjects.Remove(collectable);

                        }
                }

            }
        }

        #endregion

        #region calcAttackRectangle
        private Rectangle calcAttackRectangle(){
            // get copy of collisionBox
            Rectangle attackBounding = this.CollisionBox;
            
            // increase x bounds in atttack direction, tile size seems to be a good value

            // if attack is to the right (towards bigger x coords)
            if (attackToRight)
            {
                // The attack area is the player's own collision box moved one tile toward the
                // facing side. It keeps the same size and does not cover the player's own tiles.
                attackBounding.X += (int)level.tileSize.X; 
            }
            else // to the left 
            {
                attackBounding.X -= (int)level.tileSize.X;
            }
            
            return attackBounding;
        }
        #endregion
        /// <summary>
        /// Draws the animated player.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            SpriteEffects flip = SpriteEffects.None;

            // Facing left flips every layer. All four layers are drawn at the same position with
            // the same flip, and each later layer is drawn over the ones before it.
            if (movementDirection < 0.0f)
            {
                flip = SpriteEffects.FlipHorizontally;
            }
            else
            {
                flip = SpriteEffects.None;
            }

            // draw current player states animation
            animationPlayer.Draw(gameTime, spriteBatch, position, flip);
            animationPlayerArm.Draw(gameTime, spriteBatch, position, flip);
            animationPlayerBrain.Draw(gameTime, spriteBatch, position, flip);
            animationPlayerEye.Draw(gameTime, spriteBatch, position, flip);
        }

        #region Reset

        /// <summary>
        /// Resets the player to life.
        /// </summary>
        /// <param name="position">The position to come to life at.</param>
        public void Reset(Vector2 position)
        {
            // Reset calls switchHasLegs, which reads the idle and crawl-idle sheets. It must
            // therefore only run after the constructor has loaded them. Every reset restarts the
            // player crawling with no parts.
            Position = position;
            floatingPosition = position;

            //set velocity
            velocity = Vector2.Zero;

            // Clearing attackTime lets a new attack start right away. Clearing jumpTime keeps an
            // unfinished ascent from carrying over to the new position.
            attackTime = 0.0f;
            jumpTime = 0.0f;

            // main reset for commmon state values
            switchHasLegs(false);
            switchHasEyes(false);
            switchHasArms(false);
            switchHasBrains(false);

            hasReachedExit = false;

            // play idle animation
            animationPlayer.PlayAnimation(crawlIdleAnimation);
            animationPlayerArm.PlayAnimation();
            animationPlayerBrain.PlayAnimation();
            animationPlayerEye.PlayAnimation();
        }

        #endregion
    }
}
