using System;
using System.Collections.Generic;
using System.Threading;
using SELREFEN.Util.Logging;
using System.Linq;

namespace SELREFEN.Util.Task {
	/// <summary>
	/// An object to manage a list of running task objects.  Uses the StopTask call to remove the
	/// task from the task list.
	/// 
	/// Need to wait on the task to complete... 
	/// 1) StopTask called when you tell the task to stop.
	/// 2) Task object removed when its completion is reported via the Stopped event.
	/// </summary>
	public class TaskManager : IDescribable
	{
		private readonly List<ITask> tasks = new List<ITask>();
		/// <summary>
		/// Starts signalled so that Wait returns at once before any task is started. It is reset on
		/// each start and set again when the last task stops.
		/// </summary>
		private readonly ManualResetEvent stop = new ManualResetEvent(true);

		private bool stopped;

		private const string details = "TaskManager()";

        public TaskManager() {
            Description = "TaskManager instance";
            Name = "";
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public string Details { get { return TaskManager.details; } }

		public List<ITask> Tasks {
			get { 
				lock(tasks) {
					return new List<ITask>(tasks);
				}
			}
		}

		/// <summary>
		/// Returns at once when no task is managed. Otherwise it blocks until the last one stops.
		/// </summary>
		public void Wait() {
			stop.WaitOne();
		}

		/// <summary>
		/// Starts a task asynchronously.  The TaskManager will try to manage the task object after it is scheduled.
		/// Please do not submit the same task twice.  In version 1.3.7.0, a new exception will be thrown if this rule
		/// is violated... unless anything else is already broken with the task, it can be caught and worked around to preserve
		/// prior functionality.
		/// </summary>
		/// <param name="t"></param>
		public void StartTask(ITask t) {
			lock(tasks) {
				// After StopAllTasks, new tasks are ignored without being started.
				if(stopped) {
					return;
				}
				Log.Debug("TaskManager {0} starting task: {1} [{2}] [{3}]", Name, t.Name, t.Details, t.Description);
				// Any code that might start the same task twice is being actively discouraged.
				if(tasks.Contains(t)) {
					throw new ArgumentException("Task already managed");
				}

				//  Keep track of it until it tells us that it has finished.
				tasks.Add(t);
				// The task is listed and subscribed before Start, so a stop raised during Start
				// still reaches TaskStopped and removes it.
				stop.Reset();
				t.Stopped += TaskStopped;
                try {
                    t.Start();
                } catch {
                    t.Stopped -= TaskStopped;
                    tasks.Remove(t);
                    if (tasks.Count == 0) {
                        stop.Set();
                    }
                    throw;
                }
			}
		}

		/// <summary>
		/// Tells the task to stop.  The TaskManager will remove the task once it reports its completion.
		/// Please do not submit the same task twice.  In version 1.3.7.0, a new exception will be thrown if this rule
		/// is violated... unless anything else is already broken with the task, it can be caught and worked around to preserve
		/// prior functionality.
		/// </summary>
		/// <param name="t"></param>
		public void StopTask(ITask t) {
			// The check holds the lock, but Stop runs outside it so that the task's Stopped
			// handler can take the lock.
			lock (tasks) {
				if (!tasks.Contains(t)) {
					throw new ArgumentException("Task not currently managed by this instance");
				}
			}
			t.Stop();
		}

		/// <summary>
		/// Tells all of the tasks being managed by this Task Manager instance to stop.
		/// </summary>
		public void StopAllTasks() {
			List<ITask> stopTheseTasks;
			lock(tasks) {
				// The list is copied under the lock because TaskStopped removes entries while
				// these tasks are being stopped.
				stopTheseTasks = new List<ITask>(tasks);
				stopped = true;
			}
			foreach(ITask myTask in stopTheseTasks) {
				myTask.Stop();
			}
		}

		/// <summary>
		/// Signal that we have finished and that the object should be managed properly (i.e. not hanging around, using up resources.).
		/// </summary>
		private void TaskStopped(ITask t) {
			Log.Debug("TaskManager {0} task {1} stopped (removing from task list) [{2}] [{3}]", Name, t.Name, t.Details, t.Description);
			lock (tasks) {
				//  Clean up references to our friend here.
				tasks.Remove(t);
				// The manager disposes each finished task that implements IDisposable.
				if (t is IDisposable) {
					(t as IDisposable).Dispose();
				}
				// Wait unblocks only once every managed task has reported Stopped.
				if (tasks.Count == 0) {
					stop.Set();
				}
			}
		}

	}
}
