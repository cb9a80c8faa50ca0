using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using Entities.Enumerators;using Entities.Helper;using Entities.Components;using Entities.Animation.Actions;using Entities.Components.Reference;using Serilog;namespace Entities.Persistence{public class WorldIndexer{private static List<Type> componentMemberTypesToCache=new List<Type>(){typeof(IComponentReferenceIDHandler)};private Dictionary<Guid,Entity>entityDictionary=new Dictionary<Guid,Entity>();private Dictionary<Guid,EntityComponent>componentDictionary=new Dictionary<Guid,EntityComponent>();private Dictionary<Guid,List<EntityReference>>guidToEntityReference=new Dictionary<Guid,List<EntityReference>>();private Dictionary<Guid,List<IComponentReference>>componentGuidToEntityComponentReference=new Dictionary<Guid,List<IComponentReference>>();private Dictionary<Type,List<IComponentReferenceIDHandler>>cachedComponentMemberTypesDictionary=new Dictionary<Type,List<IComponentReferenceIDHandler>>();private IWorld.WorldBase world;private readonly ILogger _logger;public int EntityCount=>entityDictionary.Count;public int ComponentCount=>componentDictionary.Count;public IEnumerable<EntityComponent>Components=>componentDictionary.Values;public IEnumerable<Entity>Entities=>entityDictionary.Values;internal IEnumerable<IComponentReferenceIDHandler>IComponentReferenceIDHandlers=>cachedComponentMemberTypesDictionary[typeof(IComponentReferenceIDHandler)];public WorldIndexer(IWorld.WorldBase world){this.world=world;_logger=global::Entities.Abstractions.Helper.Logger.GetLogger<WorldIndexer>();
//we create a list for all relevant types we want to cache
foreach(var relevantType in componentMemberTypesToCache)
{cachedComponentMemberTypesDictionary.Add(relevantType,new List<IComponentReferenceIDHandler>());}
// Indexing runs before subscribing to the root collection, so every entity present at construction
// is indexed exactly once and later roots arrive only through the events.
IndexAllEntitiesInWorld(world);world.RootEntities.onItemAdded+=OnIndexNewEntity;world.RootEntities.onItemRemoved+=OnDeIndexEntity;}
/// <summary>
/// Will index all child entities of an entity (and the entity itself)
/// Shouldn't be called with entities that are not a part of the world of this adapter (as they would not be removed when deindexed)
/// </summary>
/// <param name="entity"></param>
public void IndexEntityHierarchy(Entity entity){if(entity.world!=world)
return;
// Entities from another world are ignored, because only this world's collections raise the removal
// events that would de-index them.
using var enumerator=new AllEntitiesInHierarchyEnumerable(entity).GetEnumerator();while(enumerator.MoveNext()){var entityToIndex=enumerator.Current;IndexNewEntity(entityToIndex);}}
/// <summary>
/// An empty guid is logged as an error and yields null rather than throwing; an unknown guid also
/// yields null, but silently.
/// </summary>
public Entity GetEntity(Guid guid){if(guid==Guid.Empty){_logger.Error("WorldIndexer, where GetEntity was called with passing a null guid");return null;}
if(entityDictionary.TryGetValue(guid,out var entity)){return entity;}
return null;}
public EntityComponent GetComponent(Guid guid){if(componentDictionary.TryGetValue(guid,out var component)){return component;}
return null;}
/// <summary>
/// Returns the live list held by the index, so a caller that edits it edits the index. Every
/// indexed entity has a list, even if empty.
/// </summary>
public List<EntityReference>GetReferenceComponents(Guid guid){if(guidToEntityReference.TryGetValue(guid,out var referenceComponents)){return referenceComponents;}
return null;}
/// <summary>
/// Will give all referenceComponents for the given component guid.
/// </summary>
/// <param name="guid"></param>
/// <returns></returns>
public List<IComponentReference>GetEntityComponentReferences(Guid guid){if(componentGuidToEntityComponentReference.TryGetValue(guid,out var referenceComponents)){return referenceComponents;}
// Null means no reference to this component was ever registered. A stored list may be empty or
// null.
return null;}
/// <summary>
/// Updates the entity in WorldIndexer
/// </summary>
/// <param name="entity"></param>
/// <param name="newId"></param>
internal void UpdateEntityId(Entity entity,Guid newId){var oldId=entity.guid;entityDictionary.Remove(oldId);entityDictionary.Add(newId,entity);}
/// <summary>
/// Updates the Component in WorldIndexer
/// </summary>
/// <param name="component"></param>
/// <param name="newId"></param>
internal void UpdateComponentId(EntityComponent component,Guid newId){var oldId=component.guid;componentDictionary.Remove(oldId);componentDictionary.Add(newId,component);// update external references/handler
// If nothing referenced the old id, null is moved under the new id. IndexEntityComponentReference
// replaces a null entry with a fresh list, so it tolerates this. Add throws if the new id already
// has an entry.
var foundReferences=GetEntityComponentReferences(oldId);componentGuidToEntityComponentReference.Remove(oldId);componentGuidToEntityComponentReference.Add(newId,foundReferences);}
/// <summary>
/// Initial indexing
/// </summary>
/// <param name="world"></param>
private void IndexAllEntitiesInWorld(IWorld.IWorldOfEntities world){using var enumerator=new AllEntitiesInWorldEnumerable(world).GetEnumerator();while(enumerator.MoveNext()){var entity=enumerator.Current;IndexNewEntity(entity);}}
/// <summary>
/// Assignment instead of Add lets an entity with an already indexed guid overwrite the old entry
/// without throwing. An existing reference list is kept, so references registered earlier survive
/// re-indexing.
/// </summary>
private void IndexNewEntity(Entity entityToIndex){
entityDictionary[entityToIndex.guid]=entityToIndex;if(!guidToEntityReference.ContainsKey(entityToIndex.guid))guidToEntityReference.Add(entityToIndex.guid,new List<EntityReference>());
// reference components
foreach(var component in entityToIndex.components){IndexNewComponent(component);}
//subscribe not only of root entities but normal childs are getting added and removed
entityToIndex.children.onItemAdded-=OnIndexNewEntity;entityToIndex.children.onItemRemoved-=OnDeIndexEntity;entityToIndex.components.onItemAdded-=OnIndexNewComponent;entityToIndex.components.onItemRemoved-=OnDeIndexComponent;
entityToIndex.children.onItemAdded+=OnIndexNewEntity;entityToIndex.children.onItemRemoved+=OnDeIndexEntity;entityToIndex.components.onItemAdded+=OnIndexNewComponent;entityToIndex.components.onItemRemoved+=OnDeIndexComponent;}
/// <summary>
/// Removes each entity in the hierarchy and its components, and unsubscribes from it. Its reference
/// list in guidToEntityReference is left in place.
/// </summary>
internal void DeIndexEntity(Entity rootEntity){
//no need for recursion, iterative approach from AllEntitiesInHierarchyEnumerable
using var enumerator=new AllEntitiesInHierarchyEnumerable(rootEntity).GetEnumerator();while(enumerator.MoveNext()){var entity=enumerator.Current;
// The entity is removed under its current guid, so UpdateEntityId must run whenever the guid
// changes, or this removal misses the entry.
entityDictionary.Remove(entity.guid);
foreach(var component in entity.components){DeIndexComponent(component);}
entity.children.onItemAdded-=OnIndexNewEntity;entity.children.onItemRemoved-=OnDeIndexEntity;entity.components.onItemAdded-=OnIndexNewComponent;entity.components.onItemRemoved-=OnDeIndexComponent;}}
/// <summary>
/// A component guid that is already indexed returns early, so repeated events or overlapping
/// hierarchy walks never add its handlers to the cache twice.
/// </summary>
private void IndexNewComponent(EntityComponent component){if(componentDictionary.ContainsKey(component.guid))return;componentDictionary.Add(component.guid,component);
var type=component.GetType();
// cache new types
foreach(var relevantType in componentMemberTypesToCache){if(!cachedComponentMemberTypesDictionary.ContainsKey(relevantType))cachedComponentMemberTypesDictionary[relevantType]=new List<IComponentReferenceIDHandler>();// INFO: We use GetAllMembersOfType because it allows private fields and has an option for them
// Each matching member's current value is cached, even when it is null or not an
// IComponentReferenceIDHandler, in which case null is added. Later reassignments of the field are
// not seen.
var matchingFieldInfos=type.GetAllMembersOfType(relevantType,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);foreach(var matchingFieldInfo in matchingFieldInfos){if(!cachedComponentMemberTypesDictionary.ContainsKey(relevantType))cachedComponentMemberTypesDictionary.Add(relevantType,new List<IComponentReferenceIDHandler>());cachedComponentMemberTypesDictionary[relevantType].Add(matchingFieldInfo.GetValue(component)as IComponentReferenceIDHandler);}}
}
/// <summary>
/// Only the guid lookup is removed. Handlers cached from this component stay in
/// cachedComponentMemberTypesDictionary.
/// </summary>
internal void DeIndexComponent(EntityComponent component){componentDictionary.Remove(component.guid);
}
/// <summary>
/// Is called when reference changes, before reference is registered as child inside of own gameobject
/// </summary>
/// <param name="container"></param>
internal void IndexEntityReference(EntityReferenceContainer container){DeRegisterEntityFromReference(container.reference);guidToEntityReference[container.entityGuid].Add(container.reference);}
/// <summary>
/// Registering the same reference twice adds it twice; the list does not deduplicate.
/// </summary>
internal void IndexEntityComponentReference(Guid componentId,IComponentReference reference){if(componentGuidToEntityComponentReference.ContainsKey(componentId)){if(componentGuidToEntityComponentReference[componentId]==null)componentGuidToEntityComponentReference[componentId]=new List<IComponentReference>();componentGuidToEntityComponentReference[componentId].Add(reference);return;}
componentGuidToEntityComponentReference.Add(componentId,new List<IComponentReference>(){reference});}
/// <summary>
/// Is called from MotionCoreReference DeIndex before it's destroyed and when reference changes
/// </summary>
/// <param name="container"></param>
internal void DeIndexEntityReference(EntityReferenceContainer container){guidToEntityReference[container.entityGuid].Remove(container.reference);}
/// <summary>
/// An unknown id is ignored, but an entry holding a null list would throw here.
/// </summary>
internal void DeIndexEntityComponentReference(Guid componentId,IComponentReference reference){if(componentGuidToEntityComponentReference.ContainsKey(componentId)){componentGuidToEntityComponentReference[componentId].Remove(reference);}}
/// <summary>
/// For when the entity id is changing, e.g. paste over
/// </summary>
/// <param name="oldGuid"></param>
/// <param name="newGuid"></param>
internal void UpdateEntityReferenceIds(Guid oldGuid,Guid newGuid){var foundReferencesFromOldGuid=guidToEntityReference[oldGuid];guidToEntityReference.Remove(oldGuid);guidToEntityReference.Add(newGuid,foundReferencesFromOldGuid);foreach(var foundReference in foundReferencesFromOldGuid){foundReference.Internal_UpdateId();}}
/// <summary>
/// The basic simple way of clearing references. Does not trigger event, as this is called inside other reference operations.
/// </summary>
/// <param name="reference"></param>
private void DeRegisterEntityFromReference(EntityReference reference){var referencedEntity=reference?.entity;// Clear old reference to active entity
// A reference with no entity, a null reference, or one whose entity has no world has nothing
// to de-register, so it returns early.
if(referencedEntity==null||referencedEntity.world==null)return;DeIndexEntityReference(new EntityReferenceContainer(referencedEntity.guid,reference));}
/// <summary>
/// A newly added child may bring its own subtree, so the whole hierarchy is indexed, not just the
/// added entity.
/// </summary>
private void OnIndexNewEntity(object sender,Entity e){IndexNewEntityRecursively(e);}
private void OnDeIndexEntity(object sender,Entity e){DeIndexEntity(e);}
private void OnIndexNewComponent(object sender,EntityComponent component){IndexNewComponent(component);}
private void OnDeIndexComponent(object sender,EntityComponent component){DeIndexComponent(component);}
public void Cleanup(){entityDictionary.Clear();componentDictionary.Clear();guidToEntityReference.Clear();componentGuidToEntityComponentReference.Clear();
cachedComponentMemberTypesDictionary.Clear();
// Event subscriptions on the world and its entities are not removed, so later collection events
// still reach this indexer and repopulate the cleared maps.
world=null;}
/// <summary>
/// Is called when a new entity is added to the entities' hierarchy
/// </summary>
/// <param name="entity"></param>
private void IndexNewEntityRecursively(Entity entity){using var enumerator=new AllEntitiesInHierarchyEnumerable(entity).GetEnumerator();while(enumerator.MoveNext()){var entityToIndex=enumerator.Current;IndexNewEntity(entityToIndex);}}
}}
