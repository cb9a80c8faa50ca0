/*
 * Turns an entity into a humanoid character by adding a HumanoidComponent, and an
 * AnimatableComponent too if none exists on the entity or its children. Do creates and initialises
 * the components and records alternating path/payload pairs for the serialized do and undo values.
 * Redo and Undo re-add or remove the same component instances. Around each of these changes they
 * collect the component references that point at those components' guids, then re-point and
 * re-deserialize them against the world.
 */
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Constraints;
using Entities.Connection;
using Entities.Components.Reference;

using System.Collections.Generic;
using System.Linq;

namespace EntitiesUserFunctions.Commands
{
  public class CharacterizeCommand : ICommand, IListenForComponentReferences
  {
    private Entity entityToCharacterize;

    private AnimatableComponent doAnimatableComponent;
    /// <summary>
    /// Components created by the first Do. They are kept so Redo re-adds the same instances and
    /// guids, letting existing references resolve to them again.
    /// </summary>
    private HumanoidComponent doHumanoidComponent;

    public List<IComponentReference> affectedComponentRefs { get; set; }

    public string doPath { get; private set; }

    public string undoPath { get; private set; }

    public object[] doValues { get; private set; }

    public object[] undoValues { get; private set; }

    public CharacterizeCommand(Entity entity)
    {
      affectedComponentRefs = new List<IComponentReference>();
      entityToCharacterize = entity;
      // One shared path for both directions; the value arrays each carry several path/payload
      // pairs.
      doPath = undoPath = "MultiplePropertiesPrefix";
    }

    public bool Do()
    {
      List<object> values = new();
      List<object> undoValues = new();

      // An animatable component is only added when the entity and its children have none. In that
      // case doAnimatableComponent stays null, and Redo and Undo skip it.
      if (entityToCharacterize.GetComponentInChildren<AnimatableComponent>() is not AnimatableComponent animatableComponent)
      {
        animatableComponent = entityToCharacterize.AddComponent<AnimatableComponent>();

        values.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "addComponent"));
        values.Add(new AnimatableComponent[] { animatableComponent });

        undoValues.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "removeComponent"));
        undoValues.Add(new string[] { animatableComponent.guid.ToString() });

        doAnimatableComponent = animatableComponent;
      }

      HumanoidComponent humanoidComponent = entityToCharacterize.AddComponent<HumanoidComponent>();

      // The reference estimate runs before the reference pose is stored; both act on the freshly
      // added component.
      InitializeHumanoidComponent(humanoidComponent);

      values.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "addComponent"));
      values.Add(new HumanoidComponent[] { humanoidComponent });

      undoValues.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "removeComponent"));
      undoValues.Add(new string[] { humanoidComponent.guid.ToString() });

      doHumanoidComponent = humanoidComponent;
      

      doValues = values.ToArray();
      this.undoValues = undoValues.ToArray();

      return true;
    }

    private static void InitializeHumanoidComponent(HumanoidComponent humanoidComponent)
    {
      humanoidComponent.EstimateReferencesFromNewton();
      humanoidComponent.SetAsReferencePose();
    }

    public bool Redo()
    {
      // References to the stored guids are gathered before the components are re-added, so they
      // can be re-pointed afterwards.
      SetAffectedComponentRefs();

      if (doAnimatableComponent != null)
      {
        entityToCharacterize.AddComponent(doAnimatableComponent);
      }

      entityToCharacterize.AddComponent(doHumanoidComponent);

      UpdateAffectedComponentReferences();

      // Cleared so the next Undo or Redo starts collecting from an empty list.
      affectedComponentRefs.Clear();

      return true;
    }

    public bool Undo()
    {
      SetAffectedComponentRefs();

      if (doAnimatableComponent != null)
      {
        // The current instance is looked up by guid in the world indexer rather than using the
        // stored object. If it is no longer registered, nothing is removed.
        doAnimatableComponent = entityToCharacterize.world.Indexer.GetComponent(doAnimatableComponent.guid) as AnimatableComponent;

        if (doAnimatableComponent != null)
        {
          entityToCharacterize.RemoveComponent(doAnimatableComponent);
        }
      }

      doHumanoidComponent = entityToCharacterize.world.Indexer.GetComponent(doHumanoidComponent.guid) as HumanoidComponent;

      if (doHumanoidComponent != null)
      {
        entityToCharacterize.RemoveComponent(doHumanoidComponent);
      }

      UpdateAffectedComponentReferences();

      affectedComponentRefs.Clear();

      return true;
    }

    /// <summary>
    /// Collects every reference the world indexer holds for each stored component guid. An entity
    /// without a world contributes an empty list.
    /// </summary>
    private void SetAffectedComponentRefs()
    {
      if (doAnimatableComponent != null)
      {
        affectedComponentRefs.AddRange(entityToCharacterize.world?.Indexer.GetEntityComponentReferences(doAnimatableComponent.guid) ?? new List<IComponentReference>());
      }

      if (doHumanoidComponent != null)
      {
        affectedComponentRefs.AddRange(entityToCharacterize.world?.Indexer.GetEntityComponentReferences(doHumanoidComponent.guid) ?? new List<IComponentReference>());
      }
    }

    public void UpdateAffectedComponentReferences()
    {
      for (int i = 0; i < affectedComponentRefs.Count; i++)
      {
        IComponentReference componentReference = affectedComponentRefs[i];

        // Each reference is matched by the component type it targets. It is then re-pointed at the
        // stored component's guid and resolved again against the entity's world.
        if (componentReference.BaseComponentType == typeof(HumanoidComponent))
        {
          componentReference.External_UpdateId(doHumanoidComponent.guid);
          componentReference.Deserialize(entityToCharacterize.world);
        }

        if (componentReference.BaseComponentType == typeof(AnimatableComponent))
        {
          componentReference.External_UpdateId(doAnimatableComponent.guid);
          componentReference.Deserialize(entityToCharacterize.world);
        }
      }

      // World dependencies are resolved once, after all references have been updated.
      entityToCharacterize.world.ResolveWorldDependencies();
    }
  }
}
