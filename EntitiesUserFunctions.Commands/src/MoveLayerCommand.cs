using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Layers;

using EntityMathematics;

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Moves a layer within a clip by removing it and reinserting it at the computed index.
	/// </summary>
	public class MoveLayerCommand : ICommand
	{
		private BaseClip take;
		private BaseLayer layer;
		private int toindex;
		private MoveLayerMode moveLayerMode;

		private int oldIndex;
		private int newIndex;

		public string doPath { get; }

		public string undoPath { get; }

		public object[] doValues { get; }

		public object[] undoValues { get; }

		/// <summary>
		/// Creates a command to move a layer inside a clip.
		/// The index the layer is moved to can be set or a MoveMode be chosen.
		/// The index is automatically clamped between 0 and layerCount
		/// </summary>
		/// <param name="take">The take where the layer is located</param>
		/// <param name="layer">The layer to move</param>
		/// <param name="toIndex">The index to move to</param>
		/// <param name="moveMode">The move mode</param>
		public MoveLayerCommand(BaseClip take, BaseLayer layer, int toIndex, MoveLayerMode moveMode = MoveLayerMode.MOVE_TO_INDEX)
		{
			this.take = take;
			this.layer = layer;
			this.toindex = toIndex;
			this.moveLayerMode = moveMode;
		}

		public bool Do()
		{
			if(take == null || layer == null)
			{
				return false;
			}

			oldIndex = take.GetLayers().IndexOf(layer);

			switch (moveLayerMode)
			{
				case MoveLayerMode.MOVE_TO_INDEX:
					// The clamp upper bound is Count - 1, since the layer is reinserted after
					// removal. Example: 4 layers, toIndex 9 gives 3.
					newIndex = Mathf.Clamp(toindex, 0, take.GetLayers().Count - 1);
					break;
				case MoveLayerMode.MOVE_UP:
					// MOVE_UP raises the index; at the top it stays put. Example: index 3 of 4
					// stays 3.
					newIndex = Mathf.Clamp(oldIndex + 1, 0, take.GetLayers().Count - 1);
					break;
				case MoveLayerMode.MOVE_DOWN:
					newIndex = Mathf.Clamp(oldIndex - 1, 0, take.GetLayers().Count - 1);
					break;
			}

			// oldIndex is -1 if the layer is not in the clip.
			take.Remove(layer);
			take.InsertLayer(newIndex, layer);

			return false;
		}

		public bool Redo()
		{
			if (take == null || layer == null)
			{
				return false;
			}

			take.Remove(layer);
			take.InsertLayer(newIndex, layer);
			return false;
		}

		public bool Undo()
		{
			if (take == null || layer == null)
			{
				return false;
			}

			take.Remove(layer);
			take.InsertLayer(oldIndex, layer);

			return false;
		}
	}
}
