/*
 * Builds the in-game upgrade HUD from a header bar that is shown from the start and four upgrade
 * bars. An upgrade bar joins the element list only once its matching flag turns on. LoadContent
 * creates all five bars. The Show properties, which Level.UpdateHud sets from the player's state,
 * add a bar the first time its flag changes from false to true.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using GGJ_Engine;
using GGJ_Game.InterfaceElements;

namespace GGJ_Game
{
    class IngameHud : Interface
    {
        private ContentManager content;
        private InterfaceElementUpgradeBar upgradeLeg;
        private InterfaceElementUpgradeBar upgradeArm;
        private InterfaceElementUpgradeBar upgradeEye;
        private InterfaceElementUpgradeBar upgradeBrain;
        /// <summary>
        /// Loading and adding happen only on a change from false to true. Setting the flag to false
        /// changes it but leaves the bar in elements. The bar fields are created in LoadContent,
        /// which has to run before any Show property is set to true.
        /// </summary>
        public bool ShowLeg
        {
            get { return showLeg; }
            set { if (value && !showLeg) {
                upgradeLeg.LoadContent();
                this.elements.Add(upgradeLeg);
            }
                showLeg = value; 
            }
        }
        public bool ShowArm
        {
            get { return showArm; }
            set
            {
                if (value && !showArm)
                {
                    upgradeArm.LoadContent();
                    this.elements.Add(upgradeArm);
                }
                showArm = value;
            }
        }
        public bool ShowEye
        {
            get { return showEye; }
            set
            {
                if (value && !showEye)
                {
                    upgradeEye.LoadContent();
                    this.elements.Add(upgradeEye);
                }
                showEye = value;
            }
        }
        public bool ShowBrain
        {
            get { return showBrain; }
            set
            {
                if (value && !showBrain)
                {
                    upgradeBrain.LoadContent();
                    this.elements.Add(upgradeBrain);
                }
                showBrain = value;
            }
        }

        private bool showLeg;
        private bool showArm;
        private bool showEye;
        private bool showBrain;


        /// <summary>
        /// The content manager is kept because LoadContent builds each bar from it.
        /// </summary>
        public IngameHud(GraphicsDevice device, ContentManager content) : base(device, content)
        {
            this.content = content;
        }

        /// <summary>
        /// The header is 252 by 78, and each of the four upgrade bars gets a 142 by 31 rectangle at
        /// the origin. Only the header is added to elements here; the others wait for their Show
        /// property, whose setter calls the bar's LoadContent itself before adding it.
        /// </summary>
        public override void LoadContent()
        {            
            InterfaceElementUpgradeBar header = new InterfaceElementUpgradeBar(content, "screens/upgradebar");
            header.Rectangle = new Rectangle(0, 0, 252, 78);
            elements.Add(header);

            upgradeLeg = new InterfaceElementUpgradeBar(content, "screens/upgrade_leg");
            upgradeLeg.Rectangle = new Rectangle(0, 0, 142, 31);

            upgradeArm = new InterfaceElementUpgradeBar(content, "screens/upgrade_arm");
            upgradeArm.Rectangle = new Rectangle(0, 0, 142, 31);

            upgradeEye = new InterfaceElementUpgradeBar(content, "screens/upgrade_eye");
            upgradeEye.Rectangle = new Rectangle(0, 0, 142, 31);

            upgradeBrain = new InterfaceElementUpgradeBar(content, "screens/upgrade_brain");
            upgradeBrain.Rectangle = new Rectangle(0, 0, 142, 31);

            
            base.LoadContent();
        }
    }
}
