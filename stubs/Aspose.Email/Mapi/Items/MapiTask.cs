// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiTask, MapiTaskStatus and TaskSaveFormat. .msg (IPM.Task) is
// written with MsgKit's Task and read back by MapiItemReader.
using MsgKit.Enums;
using PropertyType = MsgKit.Enums.PropertyType;

namespace Aspose.Email.Mapi;

/// <summary>PidLidTaskStatus values.</summary>
public enum MapiTaskStatus { NotStarted = 0, InProgress = 1, Complete = 2, Waiting = 3, Deferred = 4 }

public enum TaskSaveFormat { Msg }

public sealed class MapiTask : IMapiMessageItem
{
    public string Subject { get; set; }
    public string Body { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime DateCompleted { get; set; }
    public MapiTaskStatus Status { get; set; }
    public MapiCategoryCollection Categories { get; set; } = new();
    public MapiAttachmentCollection Attachments { get; } = new();
    internal MapiMessageFlags Flags { get; set; }

    public void SetMessageFlags(MapiMessageFlags flags) => Flags |= flags;

    public void Save(string path, TaskSaveFormat format)
    {
        using var fs = File.Create(path);
        Save(fs, format);
    }

    public void Save(Stream stream, TaskSaveFormat format)
    {
        bool done = Status == MapiTaskStatus.Complete;
        var t = new MsgKit.Task(MsgItems.NoSender, Subject ?? "", false)
        {
            StartDate = MsgItems.UtcOrNull(StartDate),
            DueDate = MsgItems.UtcOrNull(DueDate),
            Status = (MsgKit.Enums.TaskStatus)(int)Status,
            Complete = done,
            PercentageComplete = done ? 1 : Status == MapiTaskStatus.InProgress ? 0.5 : 0,
            BodyText = Body,
            IconIndex = MessageIconIndex.TaskTask,
        };
        MsgItems.Set(t, MsgItems.TaskDateCompleted, MsgItems.PsetTask, PropertyType.PT_SYSTIME, MsgItems.UtcOrNull(DateCompleted));
        MsgItems.SetCategories(t, Categories);
        MsgItems.AddAttachments(t, Attachments);
        MsgItems.Save(t, stream, MsgItems.ItemFlags(Attachments, Flags));
    }
}
