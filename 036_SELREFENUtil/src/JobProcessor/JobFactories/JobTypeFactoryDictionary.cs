using System;
using System.Collections.Generic;

namespace SELREFEN.Util.JobProcessor.JobFactories
{
    /// <summary>
    /// A job creator that maps work type to job type.
    /// </summary>
    public class JobTypeFactoryDictionary : Dictionary<string, JobTypeFactory>, IJobFactory
    {
        private static readonly List<JobSpecification> emptyList = new List<JobSpecification>(0);

        /// <summary>
        /// Adds a factor for the specified work request that creates jobs from queue using the specified type
        /// and constructor parameters. See {@link JobTypeFactory#AddClassFactory JobType.AddClassFactory}
        /// for details on the constructor parameters, which behave like the arguments to
        /// <see cref="System.Activator#CreateInstance(Type, Object[]) System.Activator.CreateInstance()"/>.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">if <paramref name="workRequest"/>, <paramref name="queue"/>,
        /// or <paramref name="jobType"/> is <c>null</c></exception>
        /// <exception cref="ApplicationException">if either <paramref name="workRequest"/>, <paramref name="queue"/>,
        /// or <paramref name="jobType"/> is an empty string (<code>""</code>)</exception>
        /// <exception cref="ArgumentException">if an instance <paramref name="jobType"/>
        ///   cannot be created with the given arguments</exception>
        public void Add(string workRequest, string queue, Type jobType, params object[] constructorParams)
        {
            // Each call builds a new factory, and adding the same work request twice throws
            // ArgumentException from the dictionary.
            var factory = new JobTypeFactory();
            factory.AddClassFactory(queue, jobType, constructorParams);
            Add(workRequest, factory);
        }

        /// <summary>
        /// Returns a list containing all jobs created in response to the specified work request.
        /// </summary>
        /// <param name="workRequest">work request</param>
        /// <returns>list of jobs created in response to <paramref name="workRequest"/>, or
        /// an empty list if no jobs were created</returns>
        public IEnumerable<JobSpecification> Make(string workRequest)
        {
            // Unknown requests get one shared, empty list, so callers must not add to the result.
            return !TryGetValue(workRequest, out JobTypeFactory factory) ? emptyList : factory.Make(workRequest);
        }

    }
}
