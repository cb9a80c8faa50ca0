/*
 * Removes a layer from a clip with undo support. Do records the layer's current index before
 * removing it, so Undo can reinsert the same instance at that position. The clip fills a command
 * bundle during each change, and the bundle is committed into this command's path and values.
 */
using Entities.Animation;
using Entities.Animation.Layers;
using System;
using System.Collections.Generic;

using EntitiesUserFunctions.Commands.Helper;

namespace EntitiesUserFunctions.Commands
{
	public class RemoveLayerCommand : ICommand
	{
		private readonly BaseClip _clip;

		private readonly BaseLayer _layer;
		private int _layerIndex;
		
		private string _doPath;
		private string _undoPath;
		private object[] _doValues;
		private object[] _undoValues;

		public string doPath => _doPath;

		public string undoPath => _undoPath;

		public object[] doValues => _doValues;

		public object[] undoValues => _undoValues;

		/// <summary>
		/// Creates a Command resulting in the removal of a layer from a clip.
		/// </summary>
		/// <param name="clip">The clip the layer is removed from</param>
		/// <param name="layer">The layer to remove</param>
		public RemoveLayerCommand(BaseClip clip, BaseLayer layer)
		{
			_clip = clip ?? throw new ArgumentNullException(nameof(clip));
			_layer = layer ?? throw new ArgumentNullException(nameof(layer));
		}

		public bool Do()
		{
			_layerIndex = _clip.GetLayers().IndexOf(_layer);
			// A layer not found in the clip gives index -1, so Do returns false without removing
			// anything.
			if (_layerIndex < 0 ||
				_layerIndex >= _clip.GetLayers().Count)
				return false;

			List<object> doBundle = new();
			_clip.Remove(_layer, doBundle);

			return doBundle.CommitBundledCommands(out _doPath, out _doValues);
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			// An index equal to the layer count is still accepted, which inserts the layer at the
			// end. Only a larger index makes Undo return false.
			if (_layerIndex > _clip.GetLayers().Count)
				return false;

			List<object> undoBundle = new();
			_clip.InsertLayer(_layerIndex, _layer, bundledCommands: undoBundle);

			return undoBundle.CommitBundledCommands(out _undoPath, out _undoValues);
		}
	}
}
