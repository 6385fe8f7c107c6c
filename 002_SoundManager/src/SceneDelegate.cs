/*
 * Registers an empty MAUI scene delegate under the Objective-C name SceneDelegate.
 */
using Foundation;
using Microsoft.Maui;
using UIKit;

namespace SoundManager;

[Register ("SceneDelegate")]
public class SceneDelegate : MauiUISceneDelegate
{
}
