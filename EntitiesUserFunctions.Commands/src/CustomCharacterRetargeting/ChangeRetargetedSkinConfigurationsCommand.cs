/*
 * Replaces the retargeting configurations of a RetargetedSkinConfigurationsComponent with undo
 * support. The old configurations are captured at construction as a new RetargetingConfigurations
 * built from the component's current ones. Do and undo share one set-config path under the
 * component's TotalPath and carry the new and old configurations as their values.
 */
using System;
using Entities.Components.Animation;
using Entities.Connection;
using static Entities.Components.Animation.RetargetedSkinConfigurationsComponent;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
	public class ChangeRetargetedSkinConfigurationsCommand : ICommand
	{
		private readonly RetargetedSkinConfigurationsComponent _component;
        private readonly RetargetingConfigurations _oldConfigurations;
        private RetargetingConfigurations _newConfiguration;

		public string doPath { get; private set; }

		public string undoPath { get; private set; }

		public object[] doValues { get; private set; }
		public object[] undoValues { get; private set; }

		public ChangeRetargetedSkinConfigurationsCommand(RetargetedSkinConfigurationsComponent component, RetargetingConfigurations newConfiguration)
		{
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _newConfiguration = newConfiguration ?? throw new ArgumentNullException(nameof(newConfiguration));

            // Built before any Do runs, so Undo restores the state at construction even after
            // several UpdateConfiguration calls.
            _oldConfigurations = new RetargetingConfigurations(component.configurations);

            doPath = undoPath = SerializedPropertyChange.BuildPath(component.TotalPath, "set-config");
            doValues = new object[] { newConfiguration };
            undoValues = new object[] { _oldConfigurations };
		}

		public bool Do()
		{
            _component.SetConfigurationsFrom(_newConfiguration);
			return true;
		}

        /// <summary>
        /// Applies the given configuration at once and puts it into doValues[0] of the existing
        /// array, so Redo and the recorded do value follow the latest call while undo data stays
        /// unchanged.
        /// </summary>
        public void UpdateConfiguration(RetargetingConfigurations configuration)
        {
            _newConfiguration = configuration;
            Do();
            doValues[0] = _newConfiguration;
        }

		public bool Redo()
		{
            return Do();
		}

		public bool Undo()
		{
            _component.SetConfigurationsFrom(_oldConfigurations);
			return true;
		}
	}
}
