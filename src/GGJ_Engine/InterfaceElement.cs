/*
 * Models an on-screen element whose texture follows its state and which raises an event when
 * clicked. Nothing here changes the state or assigns textures, so callers must set those public
 * fields. Interface reads getCurrentTexture() and Rectangle to draw it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GGJ_Engine
{
    public class InterfaceElement
    {
        public delegate void ButtonCallback(InterfaceElement sender);
        public enum InterfaceElementState { Inactive, Hover, Pressed, Disabled }

        public InterfaceElementState interfaceElementState;
        public Rectangle Rectangle { get; set; }
        
        public Texture2D inactiveTexture;
        public Texture2D hoverTexture;
        public Texture2D pressedTexture;
        public Texture2D disabledTexture;

        public event ButtonCallback Triggered;

        public ContentManager content;

        public InterfaceElement(ContentManager content)
		{
            this.content = content;
            // The default is a 128x128 square at the origin.
            this.Rectangle = new Rectangle(0, 0, 128, 128);
		}
        

        public Texture2D getCurrentTexture()
        {
            switch (this.interfaceElementState)
            {
                case InterfaceElementState.Inactive:
                    return this.inactiveTexture;
                case InterfaceElementState.Hover:
                    return this.hoverTexture;
                case InterfaceElementState.Pressed:
                    return this.pressedTexture;
                case InterfaceElementState.Disabled:
                    return this.disabledTexture;
            }
            // This is reached only for a state outside the four named values, such as an integer
            // cast to the enum.
            return this.inactiveTexture;
        }

        public void setPosition(int x, int y)
        {
            // This keeps the current size. For example, setPosition(10, 20) on a default element
            // gives (10, 20, 128, 128).
            this.Rectangle = new Rectangle(x, y, this.Rectangle.Width, this.Rectangle.Height);
        }

		/// <summary>
		/// Does nothing by default. Interface.LoadContent calls it for each element, so subclasses
		/// override it to load their textures.
		/// </summary>
		public virtual void LoadContent()
		{
		}

        public void performClick()
        {
            // Copying the event to a local first means an unsubscribe after the null check cannot
            // leave a null delegate to invoke.
            ButtonCallback handler = Triggered;
            if (handler != null)
            {
                handler(this);
            }
        }

    }
}
