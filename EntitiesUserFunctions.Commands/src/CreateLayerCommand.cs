using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using System;
using System.Collections.Generic;

using EntitiesUserFunctions.Commands.Helper;

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Creates a layer of a given type and adds it to a clip. Do validates and instantiates the
	/// layer, then adds it. Redo re-adds that same instance after Undo removes it. Each step lets
	/// the clip fill a command bundle, which is committed into this command's path and values.
	/// </summary>
	public class CreateLayerCommand : ICommand
	{
		private readonly BaseClip _clip;
		private readonly Type _type;
		private readonly AnimatableComponent _mainTarget;
		private readonly string _name;

		private BaseLayer _layer;
		
		private string _doPath;
		private string _undoPath;
		private object[] _doValues;
		private object[] _undoValues;

		public string doPath => _doPath;

		public string undoPath => _undoPath;

		public object[] doValues => _doValues;

		public object[] undoValues => _undoValues;

		public CreateLayerCommand(BaseClip clip, Type type, string name, AnimatableComponent mainTarget)
		{
			_clip = clip ?? throw new ArgumentNullException(nameof(clip));
			_type = type;
			_name = name;
			_mainTarget = mainTarget;
		}

		public bool Do()
		{
			// The type is checked before any layer is built, so an invalid type throws without
			// touching the clip.
			if (!_type.IsSubclassOf(typeof(BaseLayer)))
			{
				throw new Exception($"{_type} is not subclass of Baselayer");
			}

			if (_type.Equals(typeof(TimeActionInstanceLayer)))
			{
				// A name and target are applied only when both are supplied; otherwise the layer
				// gets the fixed name "LayerData" and no main target.
				if (string.IsNullOrEmpty(_name) == false && _mainTarget != null)
				{
					_layer = new TimeActionInstanceLayer(_name);
					_layer.SetMainTarget(_mainTarget);
				}
				else
				{
					_layer = new TimeActionInstanceLayer("LayerData");
				}
			}
			else
			{
				// Any other layer type is created through Activator.CreateInstance, which needs a
				// public parameterless constructor.
				_layer = Activator.CreateInstance(_type) as BaseLayer;
			}

			List<object> doBundle = new();
			_clip.AddLayer(_layer, doBundle);

			// The bundle filled by AddLayer becomes the serialized do path and values, and its
			// commit result is returned.
			return doBundle.CommitBundledCommands(out _doPath, out _doValues);
		}

		public bool Redo()
		{
			// Redo re-adds the layer instance removed by Undo, so later commands still act on it.
			if (_layer == null)
			{
				return Do();
			}

			List<object> doBundle = new();
			_clip.AddLayer(_layer, doBundle);

			return doBundle.CommitBundledCommands(out _doPath, out _doValues);
		}

		public bool Undo()
		{
			// Undo does nothing and returns false if Do never created a layer.
			if (_clip != null && _layer != null)
			{
				List<object> undoBundle = new();
				_clip.Remove(_layer, undoBundle);

				return undoBundle.CommitBundledCommands(out _undoPath, out _undoValues);
			}

			return false;
		}
	}
}
