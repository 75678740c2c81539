/*
 * Draws a list of interface elements through this SpriteBatch. LoadContent is forwarded to every
 * element, and Draw renders each element's state texture stretched over its Rectangle, all in one
 * Begin/End batch.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace GGJ_Engine
{
	public class Interface : SpriteBatch
	{
		private ContentManager content;

        public List<InterfaceElement> elements = new List<InterfaceElement>();
		public Interface(GraphicsDevice graphicsDevice, ContentManager content)
			: base(graphicsDevice)
		{
			this.content = content;
		}

		public virtual void LoadContent()
		{
            foreach (InterfaceElement element in this.elements)
            {
                element.LoadContent();
            }
		}

		public void Update()
		{
		}

		public void Draw()
		{
			Begin();
            foreach (InterfaceElement element in this.elements)
            {
                // An element with no texture assigned for its current state is skipped instead of
                // being drawn.
                if (element.getCurrentTexture() != null)
                {
                    Draw(element.getCurrentTexture(), element.Rectangle, Color.White);
                }
            }

			End();
		}
	}
}
