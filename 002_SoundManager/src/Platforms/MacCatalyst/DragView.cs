/*
 * Acts as a transparent drop target for files and folders and reports activity only through
 * NSNotificationCenter. UIDropInteraction calls the exported methods: a session is accepted if its
 * items conform to the listed types, every update proposes a copy, and entering or leaving posts a
 * named notification. On drop, each item is loaded asynchronously as an in-place file URL. When
 * the last load completes, one "FolderDropped" notification carries all collected paths and the
 * drop point.
 */
using CoreGraphics;
using Foundation;
using UIKit;

namespace SoundManager.Platforms.MacCatalyst;

[Register("DragView")]
public class DragView : UIView, IUIDropInteractionDelegate
{
    // 初始化自定义视图
    public DragView(CGRect frame) : base(frame)
    {
        BackgroundColor = UIColor.Clear;
        var dropInteraction = new UIDropInteraction(this);
        AddInteraction(dropInteraction);
    }

    // 检查是否可以处理拖放会话
    [Export("dropInteraction:canHandleSession:")]
    public bool CanHandleDropInteraction(UIDropInteraction interaction, IUIDropSession session)
    {
        // 只允许拖入文件或文件夹（conformsTo file or folder）
        string[] allowedTypes = [
            "public.item",
            "public.folder"
        ];
        // The session is accepted when at least one item conforms to either identifier.
        return session.HasConformingItems(allowedTypes);
    }

    /// <summary>
    /// 拖动进入视图时触发
    /// </summary>
    /// <param name="interaction"></param>
    /// <param name="session"></param>
    [Export("dropInteraction:sessionDidEnter:")]
    public void SessionDidEnter(UIDropInteraction interaction, IUIDropSession session)
    {
        // The notification has no object, so observers can tell events apart only by name.
        NSNotificationCenter.DefaultCenter.PostNotificationName((NSString)"FolderDragEnter", null);
    }

    [Export("dropInteraction:sessionDidUpdate:")]
    public UIDropProposal SessionDidUpdateDropInteraction(UIDropInteraction interaction, IUIDropSession session)
    {
        // 返回拷贝提议
        return new UIDropProposal(UIDropOperation.Copy);
    }

    /// <summary>
    /// 拖动离开视图时触发
    /// </summary>
    /// <param name="interaction"></param>
    /// <param name="session"></param>
    [Export("dropInteraction:sessionDidExit:")]
    public void SessionDidExit(UIDropInteraction interaction, IUIDropSession session)
    {
        NSNotificationCenter.DefaultCenter.PostNotificationName((NSString)"FolderDragExit", null);
    }

    /// <summary>
    /// 执行拖动事件
    /// </summary>
    /// <param name="interaction"></param>
    /// <param name="session"></param>
    [Export("dropInteraction:performDrop:")]
    public void PerformDropInteraction(UIDropInteraction interaction, IUIDropSession session)
    {
        var dropX = 0.0;
        var dropY = 0.0;

        // The point is measured in window coordinates when there is a window and then offset by
        // the window frame. Without a window the frame is default, so the point stays
        // view-relative. Example: a frame at (100,50) and a location of (20,30) give a drop point
        // of (120,80).
        var location = session.LocationInView(interaction.View?.Window ?? interaction.View);
        var frame = interaction.View?.Window?.Frame ?? default;
        dropX = frame.X + location.X;
        dropY = frame.Y + location.Y;


        var dragItems = session.Items;
        if (dragItems.Length == 0)
        {
            return;
        }

        // 创建一个列表来存储拖入的文件或文件夹
        var paths = new List<string>();
        // Counts items whose load has not finished. Each item decrements it once, either
        // immediately when it has no types or in its load callback, so the final decrement
        // triggers the post.
        var remainingItems = dragItems.Length;

        // 遍历拖动的项目
        foreach (var dragItem in dragItems)
        {
            var itemProvider = dragItem.ItemProvider;
            var types = itemProvider.RegisteredTypeIdentifiers;
            if (types.Length == 0)
            {
                MarkItemProcessed();
                continue;
            }

            string type;
            // A file URL representation is preferred, then folder, then whatever type the provider
            // lists first.
            if (types.Contains("public.file-url"))
            {
                type = "public.file-url";
            }
            else if (types.Contains("public.folder"))
            {
                type = "public.folder";
            }
            else
            {
                type = types.First();
            }

            // The lock on paths and the Interlocked counter let these callbacks finish on any
            // thread and in any order.
            itemProvider.LoadInPlaceFileRepresentation(type, (nsurl, inPlace, error) =>
            {
                if (error is not null)
                {
                    // 处理错误（写日志）
                    Log.Info("[DragView] load error: " + error.LocalizedDescription);
                }
                else if (nsurl is not null)
                {
                    string path = nsurl.Path;
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        lock (paths)
                        {
                            paths.Add(path);
                        }
                    }
                }
                else
                {
                    Log.Info("[DragView] nsurl 为 null");
                }

                MarkItemProcessed();
            });
        }

        return;

        void MarkItemProcessed()
        {
            // Only the call that brings the count to zero continues. For example, with 3 items the
            // third completion sees 0 and posts.
            if (Interlocked.Decrement(ref remainingItems) != 0)
            {
                return;
            }

            NSString[]? pathsCopy;
            lock (paths)
            {
                // If every item failed or gave no path, no drop notification is posted.
                if (paths.Count == 0)
                {
                    return;
                }

                pathsCopy = paths.Select(path => new NSString(path)).ToArray();
            }

            // The NSString array is passed as object[] because NSArray.FromObjects takes objects.
            object[]? bridgedPaths = pathsCopy;
            var objcPaths = NSArray.FromObjects(bridgedPaths);
            var userInfo = new NSMutableDictionary
            {
                [(NSString)"DropX"] = NSNumber.FromDouble(dropX),
                [(NSString)"DropY"] = NSNumber.FromDouble(dropY)
            };
            // The paths travel as the notification object, and the coordinates go in userInfo
            // under DropX and DropY.
            NSNotificationCenter.DefaultCenter.PostNotificationName((NSString)"FolderDropped", objcPaths, userInfo);
        }
    }
}
