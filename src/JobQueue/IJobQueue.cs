namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.JobQueue
{
  using System.Collections.Generic;

  /// <summary>
  /// The Append and Insert overloads return true only when the entry was added.
  /// </summary>
  public interface IJobQueue
  {
    /// <summary>
    /// Appends the specified program.
    /// </summary>
    /// <param name="program">The program.</param>
    /// <param name="material">The material.</param>
    /// <param name="option">The option.</param>
    /// <param name="quantity">The quantity.</param>
    /// <returns>true if the entry was added.</returns>
    bool Append(int program, int material, int option, int quantity);

    /// <summary>
    /// Appends the job to the queue.
    /// </summary>
    /// <param name="program">The program.</param>
    /// <param name="material">The material.</param>
    /// <returns>true if the entry was added.</returns>
    bool Append(int program, int material);

    /// <summary>
    /// Appends the job to the queue.
    /// </summary>
    /// <param name="program">The program.</param>
    /// <returns>true if the entry was added.</returns>
    bool Append(int program);

    /// <summary>
    /// Erases this instance.
    /// </summary>
    bool Erase();

    /// <summary>
    /// Clears this instance.
    /// </summary>
    bool Clear();

    /// <summary>
    /// Inserts the specified program.
    /// </summary>
    /// <param name="program">The program.</param>
    /// <param name="material">The material.</param>
    /// <param name="option">The option.</param>
    /// <param name="quantity">The quantity.</param>
    /// <param name="position">The position.</param>
    /// <returns>true if the entry was inserted.</returns>
    bool Insert(int program, int material, int option, int quantity, int position);

    /// <summary>
    /// Deletes the specified job id.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <returns>true if the entry was deleted.</returns>
    bool JobDelete(int jobId);

    /// <summary>
    /// Modifies the specified program.
    /// </summary>
    /// <param name="program">The program.</param>
    /// <param name="material">The material.</param>
    /// <param name="jobOption">The job option.</param>
    /// <param name="quantity">The quantity.</param>
    /// <param name="id">The identifier.</param>
    /// <returns>true if the entry was modified.</returns>
    bool JobModify(int program, int material, int jobOption, int quantity, int id);

    /// <summary>
    /// Modify a existing job.
    /// </summary>
    /// <param name="job">The job.</param>
    bool JobModify(Job job);

    /// <summary>
    /// Gets the queue.
    /// </summary>
    /// <value>The queue.</value>
    IEnumerable<Job> Queue { get; }

    /// <summary>
    /// Occurs when [queue changed].
    /// </summary>
    event Handler<IEnumerable<Job>> QueueChanged;

    /// <summary>
    /// Shifts this instance.
    /// </summary>
    bool Shift();
    }
  }
