namespace SoundManager;

/// <summary>
/// FileTree ヒットテスト結果
/// </summary>
public sealed class FileTreeHitTestResult
{
    /// <summary>ドラッグ中のスクリーン X 座標（elementfromshow_dragover から）</summary>
    public double ScreenX { get; set; }

    /// <summary>ドラッグ中のスクリーン Y 座標</summary>
    public double ScreenY { get; set; }

    /// <summary>クライアント X 座標（ScreenX - window.screenX）</summary>
    public double ClientX { get; set; }

    /// <summary>クライアント Y 座標（ScreenY - window.screenY）</summary>
    public double ClientY { get; set; }

    /// <summary>JS 側計算時の window.devicePixelRatio</summary>
    public double JsDpr { get; set; }

    /// <summary>Windows ネイティブの DPI 比率（96/ 144/120 等）</summary>
    public double NativeDpiScale { get; set; }

    /// <summary>[椺1] 座標を補正せずそのまま DOM に使った場合の座標</summary>
    public double NoScaleX { get; set; }

    /// <summary>[椺1] 補正なしの Y 座標</summary>
    public double NoScaleY { get; set; }

    /// <summary>[椺2] JS DPR で除算した座標（ClientX / JsDpr）</summary>
    public double JsDprX { get; set; }

    /// <summary>[椺2] JS DPR で除算した Y 座標</summary>
    public double JsDprY { get; set; }

    /// <summary>[椺3] ネイティブ DPI で除算した座標</summary>
    public double NativeDpiX { get; set; }

    /// <summary>[椺3] ネイティブ DPI で除算した Y 座標</summary>
    public double NativeDpiY { get; set; }

    /// <summary>椺1（補正なし）で .file が見つかった</summary>
    public bool NoScaleHit { get; set; }

    /// <summary>椺2（JS DPR）で .file が見つかった</summary>
    public bool JsDprHit { get; set; }

    /// <summary>椺3（ネイティブ DPI）で .file が見つかった</summary>
    public bool NativeDpiHit { get; set; }

    /// <summary>いずれかの椺で .file が見つかった</summary>
    public bool Hit => NoScaleHit || JsDprHit || NativeDpiHit;

    /// <summary>
    /// Debug summary of all three methods side by side; coordinates with one decimal, ratios with
    /// three. Hit is true when any single method found a .file element, so check the per-method
    /// flags to see which scaling matched the drop point.
    /// </summary>
    public override string ToString() =>
        $"screen=({ScreenX:F1},{ScreenY:F1}) " +
        $"client=({ClientX:F1},{ClientY:F1}) " +
        $"jsDpr={JsDpr:F3} nativeDpi={NativeDpiScale:F3} " +
        $"noScale=({NoScaleX:F1},{NoScaleY:F1}) hitNoScale={NoScaleHit} " +
        $"jsDom=({JsDprX:F1},{JsDprY:F1}) hitJsDpr={JsDprHit} " +
        $"nativeDom=({NativeDpiX:F1},{NativeDpiY:F1}) hitNativeDpi={NativeDpiHit} " +
        $"hit={Hit}";
}
