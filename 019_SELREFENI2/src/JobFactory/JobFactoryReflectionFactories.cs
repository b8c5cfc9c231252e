/*
 * Builds a lookup from work-request name to job makers by scanning assemblies with reflection. The
 * base constructor loads each assembly path and calls the subclass's Scan on every type it could
 * load; Scan registers makers through Add. Scan therefore runs before the subclass constructor
 * body, so it cannot rely on anything that body sets. Make runs every maker registered for a name
 * and returns new JobSpecifications, or null for an unknown name. JobTypeFactoryReflection
 * registers IJob classes; JobFuncFactoryReflection registers static methods wrapped in FuncJob,
 * with parameter definitions worked out once at scan time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SELREFEN.Util.JobProcessor;
using SELREFEN.Util.JobProcessor.JobFactories;
using SELREFEN.Util.JobProcessor.Jobs;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.JobFactory
{
    /// <summary>
    /// Finds the jobs of the listed assemblies by their [JobFactory] attributes, by work request
    /// name. Parameter names are matched without regard to case.
    /// </summary>
    public abstract class JobFactoryReflectionBase : IJobFactory
    {
        /// <summary>
        /// Ordinal, so work-request names match exactly, case included. One name may map to several
        /// makers, from several attributes or types.
        /// </summary>
        private readonly Dictionary<string, List<Func<JobSpecification>>> jobs =
            new Dictionary<string, List<Func<JobSpecification>>>(StringComparer.Ordinal);

        protected JobFactoryReflectionBase(List<string> assemblyPaths)
        {
            foreach (string path in assemblyPaths)
            {
                Type[] types;
                try
                {
                    // Only ReflectionTypeLoadException is caught: the types that did load are
                    // still scanned. Any other load failure ends the constructor.
                    Assembly assembly = Assembly.LoadFrom(path);
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    Scan(type);
                }
            }
        }

        protected abstract void Scan(Type type);

        /// <summary>
        /// A maker is stored, not a job, so every Make call builds a new job instance.
        /// </summary>
        protected void Add(JobFactoryAttribute job, Func<IJob> make)
        {
            List<Func<JobSpecification>> makers;
            if (!jobs.TryGetValue(job.JobName, out makers))
            {
                jobs[job.JobName] = makers = new List<Func<JobSpecification>>();
            }
            makers.Add(() =>
            {
                IJob made = make();
                // Set to the name the job was found under, so a class with two JobFactory
                // attributes gets a different name for each request.
                made.Name = job.JobName;
                // The queue is the enum value's name, e.g. JobQueue.Burst gives "Burst".
                // Parameters start empty, and their keys are compared without regard to case.
                return new JobSpecification(job.JobQueue.ToString(), made)
                {
                    Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                };
            });
        }

        public IEnumerable<JobSpecification> Make(string workRequest)
        {
            List<Func<JobSpecification>> makers;
            // An unknown name gives null rather than an empty list.
            if (!jobs.TryGetValue(workRequest, out makers))
            {
                return null;
            }
            // ToList runs the makers now, so each Make call returns freshly built jobs.
            return makers.Select(m => m()).ToList();
        }
    }

    /// <summary>
    /// Job classes: an instance of the class is made for each request; the request's parameters
    /// set its properties.
    /// </summary>
    public class JobTypeFactoryReflection : JobFactoryReflectionBase
    {
        public JobTypeFactoryReflection(List<string> assemblyPaths) : base(assemblyPaths)
        {
        }

        protected override void Scan(Type type)
        {
            // Abstract classes and types not assignable to IJob are skipped even when attributed.
            // Attributes are read without inheritance, so a subclass does not pick up its base
            // class's names.
            if (type.IsAbstract || !typeof(IJob).IsAssignableFrom(type)) return;
            foreach (JobFactoryAttribute job in type.GetCustomAttributes(typeof(JobFactoryAttribute), false))
            {
                // Activator.CreateInstance needs a public parameterless constructor; a type
                // without one throws when Make runs, not during the scan.
                Add(job, () => (IJob)Activator.CreateInstance(type));
            }
        }
    }

    /// <summary>
    /// Job methods: static methods whose first parameter is the JobContext; each further
    /// parameter is taken from the request parameter of its name (first letter in upper case, as
    /// the job lists show it), else its JobFuncParameter default.
    /// </summary>
    public class JobFuncFactoryReflection : JobFactoryReflectionBase
    {
        public JobFuncFactoryReflection(List<string> assemblyPaths) : base(assemblyPaths)
        {
        }

        protected override void Scan(Type type)
        {
            // Without FlattenHierarchy, only the type's own public static methods are seen.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                var names = (JobFactoryAttribute[])method.GetCustomAttributes(typeof(JobFactoryAttribute), false);
                if (names.Length == 0) continue;
                ParameterInfo[] parameters = method.GetParameters();
                // A method whose first parameter is not the JobContext is logged and skipped, not
                // registered.
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(JobContext))
                {
                    Log.Warning("job method {0}.{1} does not take the JobContext first; it is not a job", type.Name, method.Name);
                    continue;
                }
                // Built once per method and shared by every FuncJob its makers create.
                var paramDefs = parameters.Skip(1).Select(MakeParamDef).ToList();
                foreach (JobFactoryAttribute job in names)
                {
                    // Each attribute on the method maps its own name to the same method.
                    Add(job, () => new FuncJob(method, paramDefs));
                }
            }
        }

        /// <summary>
        /// Example: a string parameter headendId with default "" gives name "HeadendId", type
        /// string and default "".
        /// </summary>
        private static JobFuncFactory.FunctionParamDef MakeParamDef(ParameterInfo parameter)
        {
            var description = (JobFuncParameterAttribute)parameter.GetCustomAttributes(typeof(JobFuncParameterAttribute), true).FirstOrDefault();
            Type type = parameter.ParameterType;
            object dflt = description == null ? null : description.DefaultValue;
            // A default of another type is converted, e.g. int 5 for a long parameter becomes 5L.
            // Convert.ChangeType throws when no conversion exists, which fails the constructor.
            if (dflt != null && dflt.GetType() != type)
            {
                dflt = Convert.ChangeType(dflt, type);
            }
            // A value-type parameter without a default gets its zero value, such as 0 or false; a
            // reference type keeps null.
            if (dflt == null && type.IsValueType)
            {
                dflt = Activator.CreateInstance(type);
            }
            return new JobFuncFactory.FunctionParamDef
            {
                name = char.ToUpper(parameter.Name[0]) + parameter.Name.Substring(1),
                type = type,
                dflt = dflt
            };
        }
    }
}
