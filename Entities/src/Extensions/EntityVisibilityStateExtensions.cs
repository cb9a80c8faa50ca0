/*
 * Maps entity visibility states to opacity values, tests for the two end states and steps through
 * a fixed SHOW, GHOST, HIDE cycle. Any value outside the three named states throws
 * NotImplementedException in both ToAlpha and GetNextState.
 */
using Entities.Helper.Enums;
using EntityTypes.Color;
using System;

namespace Entities.Extensions
{
	public static class EntityVisibilityStateExtensions
	{
		/// <summary>
		/// SHOW gives full opacity, HIDE none and GHOST half, so a ghosted entity is drawn at 0.5
		/// alpha.
		/// </summary>
		public static Alpha ToAlpha(this EntityVisibilityState state)
		{
			switch (state)
			{
				case EntityVisibilityState.SHOW:
					return new Alpha(1.0f);
				case EntityVisibilityState.HIDE:
					return new Alpha(0.0f);
				case EntityVisibilityState.GHOST:
					return new Alpha(0.5f);
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// GHOST counts as neither visible nor hidden, so IsVisible and IsHidden both return false
		/// for it.
		/// </summary>
		public static bool IsVisible(this EntityVisibilityState visibilityState)
		{
			return visibilityState == EntityVisibilityState.SHOW;
		}

		public static bool IsHidden(this EntityVisibilityState visibilityState)
		{
			return visibilityState == EntityVisibilityState.HIDE;
		}

		/// <summary>
		/// Gets the next state in the cycle SHOW, GHOST, HIDE.
		/// </summary>
		/// <exception cref="NotImplementedException"></exception>
		public static EntityVisibilityState GetNextState(this EntityVisibilityState state)
		{
			return state switch
			{
				EntityVisibilityState.SHOW => EntityVisibilityState.GHOST,
				EntityVisibilityState.GHOST => EntityVisibilityState.HIDE,
				EntityVisibilityState.HIDE => EntityVisibilityState.SHOW,
				_ => throw new NotImplementedException(),
			};
		}
	}
}
