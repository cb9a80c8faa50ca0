using Entities.Connection;
using EntityTypes.ExposedDetails.Attributes;
using System.Collections.Generic;
using System.Reflection;

namespace Entities.ExposedDetails.Methods
{
    /// <summary>
    /// Base container for all method containers.
    /// </summary>
    public abstract class BaseExposedMethodContainer
    {
        /// <summary>
        /// The property target path. Uniquely identifies the instance.
        /// </summary>
        public abstract string uniquePropertyTargetPath { get; set; }

        /// <summary>
        /// The name of the method.
        /// </summary>
        public abstract string name { get; }

        /// <summary>
        /// Executes the method.
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// Gets the guid of the instance holding the method.
        /// </summary>
        public abstract string GetInstanceGuid();

        /// <summary>
        /// Gets the instance holding the method.
        /// </summary>
        public abstract object GetInstance();

    }

    /// <summary>
    /// Exposed method container that holds a method of an instance of a specific type.
    /// </summary>
    /// <typeparam name="InstanceType">the type of the instance.</typeparam>
    public class ExposedMethodContainer<InstanceType> : BaseExposedMethodContainer where InstanceType : IHaveGuid
    {
        /// <summary>
        /// The instance holding the method.
        /// </summary>
        public InstanceType instance { get; private set; }

        /// <summary>
        /// The property target path. Uniquely identifies the instance.
        /// </summary>
        public override string uniquePropertyTargetPath { get; set; }

        /// <summary>
        /// The name of the method.
        /// </summary>
        public override string name => methodInfo.Name;

        /// <summary>
        /// Base information of the method.
        /// </summary>
        private MethodInfo methodInfo;

        /// <summary>
        /// The specific type of the method.
        /// </summary>
        public readonly ExposedPropertyType propertyType;

        /// <summary>
        /// Builds a ready container; the parameterless constructor exists so the factory can create
        /// subtypes through the new() constraint and fill them afterwards.
        /// </summary>
        public ExposedMethodContainer(InstanceType instance, MethodInfo methodInfo)
        {
            InstantiateWith(instance, methodInfo);
        }

        /// <summary>
        /// Leaves the container empty until InstantiateWith is called; name and Execute throw
        /// before that because methodInfo is null.
        /// </summary>
        public ExposedMethodContainer() { }

        /// <summary>
        /// instantiate this exposed method.
        /// </summary>
        /// <param name="instance">the instance holding the method.</param>
        /// <param name="methodInfo">the method.</param>
        public void InstantiateWith(InstanceType instance, MethodInfo methodInfo)
        {
            this.methodInfo = methodInfo;
            this.instance = instance;
            // The path combines the instance guid and the method name, so overloads with the same
            // name share one path.
            uniquePropertyTargetPath = SerializedPropertyChange.BuildPath("EntityComponentMethod", instance.guid.ToString(), methodInfo.Name);
        }

        /// <summary>
        /// Executes the method.
        /// </summary>
        public override void Execute()
        {
            methodInfo.Invoke(instance, methodInfo.GetParameters().Select(p => p.DefaultValue).ToArray());
        }

        /// <summary>
        /// Returns the instance guid.
        /// </summary>
        public override string GetInstanceGuid()
        {
            return instance.guid.ToString();
        }

        /// <summary>
        /// Returns the instance.
        /// </summary>
        public override object GetInstance()
        {
            return instance;
        }

    }

    /// <summary>
    /// Factory which creates containers for <see cref="MethodInfo"/> marked as <see cref="ExposedMethodAttribute"/>.
    /// </summary>
    public class ExposedMethodFactory
    {
        /// <summary>
        /// Creates exposed method containers for the given instance.
        /// If you compare this method to the one contained generic defined you will see that they do the same thing.
        /// Unfortunately we currently cannot call that method without knowing the generic type of <see cref="ExposedMethodContainer{InstanceType}"/>.
        /// </summary>
        /// <param name="instance">the instance ot create containers for.</param>
        /// <typeparam name="InstanceType">the type of the instance.</typeparam>
        /// <returns>A list of all exposed method containers.</returns>
        public static IReadOnlyList<ExposedMethodContainer<InstanceType>> GetMethods<InstanceType>(InstanceType instance) where InstanceType : IHaveGuid
        {
            // Forwards to the two-type overload with the base container type, so callers who do
            // not need a custom subtype can skip naming it.
            return GetMethods<ExposedMethodContainer<InstanceType>, InstanceType>(instance);
        }

        /// <summary>
        /// Creates exposed method containers for the given instance.
        /// </summary>
        /// <param name="instance">the instance ot create containers for.</param>
        /// <typeparam name="InstanceType">the type of the instance.</typeparam>
        /// <returns>A list of all exposed method containers.</returns>
        public static IReadOnlyList<ContainerType> GetMethods<ContainerType, InstanceType>(InstanceType instance)
            where ContainerType : ExposedMethodContainer<InstanceType>, new()
            where InstanceType : IHaveGuid
        {
            var methodContainers = new List<ContainerType>();
            // Non-public instance methods are included, so private methods marked as exposed are
            // picked up too; static methods are not.
            var methods = instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var methodInfo in methods)
            {
                // Only methods carrying ExposedMethodAttribute become containers; an instance with
                // none yields an empty list, never null.
                if(methodInfo.IsDefined(typeof(ExposedMethodAttribute)))
                {
                    var exposedMethod = new ContainerType();
                    exposedMethod.InstantiateWith(instance, methodInfo);
                    methodContainers.Add(exposedMethod);
                }
            }
            return methodContainers;
        }
    }
}
