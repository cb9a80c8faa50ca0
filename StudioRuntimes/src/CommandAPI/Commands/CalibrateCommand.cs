/*
 * Starts a calibration on the Newton devices found among the world's root entities. It prefers the
 * scene's world and falls back to the test world and its event. An empty body still goes ahead
 * with a default input. A body that fails to parse returns its conversion code without any
 * calibration.
 */
using System;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Persistence;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
	public class CalibrateCommand : CommandAPIGenericCommand
	{
		public const string COMMAND_NAME = "calibrate";

		private readonly StudioScene _scene;

		protected event EventHandler<CommandAPICalibrationInput> testCommand;

		public CalibrateCommand(StudioScene scene)
		{
			_scene = scene;
		}

		public CalibrateCommand(World world, EventHandler<CommandAPICalibrationInput> action)
		{
			testWorld = world;
			testCommand += action;
		}

		public override Task<ResponseMessage> ExecuteCommand(string content)
		{
			ResponseMessage response;

			var responseCode = ConvertMessageToInput(out CommandAPICalibrationInput input, content);
			switch (responseCode) {
				case CommandApiResponseCodes.Success:
				case CommandApiResponseCodes.InputNotFound:
					var world = _scene?.world ?? testWorld;
					if (world == null)
					{
						var log = Logger.GetLogger<CalibrateCommand>();
						log.Error("Local world reference is not set");

						response = ResponseMessage.Create(CommandApiResponseCodes.ApiCommandNotFound, "Local world reference is not set");
						return Task.FromResult(response);
					}
					// Only entities in RootEntities that carry a NewtonComponent are examined.
					var newtonEntities = world.RootEntities.FindAll(x =>
						x.GetComponent<NewtonComponent>() != null);
					// Any calibration already in progress blocks a new one. If no entity is
					// calibratable, including when there are none at all, TryingToCalibrateFailed
					// is returned.
					if (newtonEntities.Exists(
						    x => x.GetComponent<NewtonComponent>().isCalibrationInProgress)) {
						response = ResponseMessage.Create(CommandApiResponseCodes.AlreadyInProgress);
					} else if (newtonEntities.Exists(
						           x => x.GetComponent<NewtonComponent>()
							           .IsCalibratable(out _))) {
						EmitCommand(input);
						response = ResponseMessage.Create(CommandApiResponseCodes.Success, "Calibration started");
					} else {
						response = ResponseMessage.Create(CommandApiResponseCodes.TryingToCalibrateFailed);
					}

					return Task.FromResult(response);
			}

			response = ResponseMessage.Create(responseCode);
			return Task.FromResult(response);
		}

		private void EmitCommand(CommandAPICalibrationInput input)
		{
			// The scene path takes precedence. The test event passes testWorld as its sender.
			if (_scene != null)
				_scene.InvokeCalibrateCommand(input);
			else if (testWorld != null)
				testCommand(testWorld, input);
		}
	}
}
