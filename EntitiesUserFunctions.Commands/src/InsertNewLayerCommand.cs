using System;
using System.Collections.Generic;

using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components.Animation;

using EntitiesUserFunctions.Commands.Helper;

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Does and undoes the creation of the object.
	/// </summary>
	public class InsertNewLayerCommand : ICommand
	{
		/// <summary>
		/// Same as CreateLayerCommand but inserts at a stored index.
		/// </summary>
		private readonly BaseClip _clip;
		private readonly Type _type;
		private readonly AnimatableComponent _mainTarget;
		private readonly string _name;
		private readonly int _index;

		private BaseLayer _layer;

		private string _doPath;
		private string _undoPath;
		private object[] _doValues;
		private object[] _undoValues;

		public string doPath => _doPath;

		public string undoPath => _undoPath;

		public object[] doValues => _doValues;

		public object[] undoValues => _undoValues;

		/// <summary>
		/// Creates a Command resulting in the creation of a new InstanceLayer.
		/// Based on the layerType different ways of instantiating the Type are used.
		/// The new Layer are inserted in the given clip at the given index.
		/// If the clip is null a Error will be thrown.
		/// If the LayerType is not a subclass of BaseLayer an Error will be thrown.
		/// If the LayerType is a TimeActionInstantLayer a Name and a Target can be set.
		/// </summary>
		/// <param name="clip">The clip the layer is inserted into</param>
		/// <param name="type">The type of the layer</param>
		/// <param name="index">The index of the insertion</param>
		/// <param name="name">[Optional] The name of the TimeActionInstanceLayer</param>
		/// <param name="mainTarget">[Optional] The mainTarget of the TimeActionInstanceLayer</param>
		public InsertNewLayerCommand(BaseClip clip, Type type, int index, string name, AnimatableComponent mainTarget)
		{
			_clip = clip ?? throw new ArgumentNullException(nameof(clip));
			_type = type;
			_index = index;
			_name = name;
			_mainTarget = mainTarget;
		}

		public bool Do()
		{
			if (!_type.IsSubclassOf(typeof(BaseLayer)))
			{
				throw new Exception($"{_type} is not subclass of Baselayer");
			}

			if (_type.Equals(typeof(TimeActionInstanceLayer)))
			{
				// Both branches pass _name, which may be null or empty; only the main target
				// depends on the check.
				if (string.IsNullOrEmpty(_name) == false && _mainTarget != null)
				{
					_layer = new TimeActionInstanceLayer(_name);
					_layer.SetMainTarget(_mainTarget);
				}
				else
				{
					_layer = new TimeActionInstanceLayer(_name);
				}
			}
			else
			{
				// Requires a public parameterless constructor on the layer type.
				_layer = Activator.CreateInstance(_type) as BaseLayer;
			}

			List<object> doBundle = new();
			// The index is passed as given; range handling is left to InsertLayer.
			_clip.InsertLayer(_index, _layer, doBundle);

			return doBundle.CommitBundledCommands(out _doPath, out _doValues);
		}

		public bool Redo()
		{
			// Redo re-inserts the layer instance removed by Undo, so later commands still act on it.
			if (_layer == null)
			{
				return Do();
			}

			List<object> doBundle = new();
			_clip.InsertLayer(_index, _layer, doBundle);

			return doBundle.CommitBundledCommands(out _doPath, out _doValues);
		}

		public bool Undo()
		{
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
