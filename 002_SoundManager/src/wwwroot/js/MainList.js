// The sound list's scroll areas, custom scrollbars, column resizing and row drag-out.
const verticalBindings = new Map();
let activeThumbDrag = null;
let dragSessionId = 0;

export function beginColumnResize(dotNetRef, columnId, startClientX) {
    const move = e => dotNetRef.invokeMethodAsync('OnColumnResizeMove', columnId, e.clientX - startClientX);
    const up = () => {
        window.removeEventListener('mousemove', move);
        window.removeEventListener('mouseup', up);
        dotNetRef.invokeMethodAsync('OnColumnResizeEnd', columnId);
    };
    window.addEventListener('mousemove', move);
    window.addEventListener('mouseup', up);
}

export function getVerticalScrollTopIfNearEdge(area, reason, thresholdPx) {
    if (!(area instanceof Element)) return -1;
    const maxTop = area.scrollHeight - area.clientHeight;
    const near = reason === 'bottom' ? maxTop - area.scrollTop <= thresholdPx
        : reason === 'top' ? area.scrollTop <= thresholdPx : true;
    return near ? area.scrollTop : -1;
}

export function scrollByPage(area, direction) {
    if (area instanceof Element) area.scrollTop += direction * area.clientHeight;
}

export function scrollVerticalToRow(area, index, rowHeight) {
    if (area instanceof Element) area.scrollTop = index * rowHeight;
}

export function setVerticalScrollTop(area, top) {
    if (area instanceof Element) area.scrollTop = top;
}

export function ensureSelectedRowVisibleAtIndex(area, index, rowHeight) {
    if (!(area instanceof Element)) return;
    const top = index * rowHeight;
    if (top < area.scrollTop) area.scrollTop = top;
    else if (top + rowHeight > area.scrollTop + area.clientHeight) area.scrollTop = top + rowHeight - area.clientHeight;
}

export function getScrollSnapshot(header, area) {
    return { horizontal: area ? area.scrollLeft : 0, vertical: area ? area.scrollTop : 0 };
}

export function restoreScrollSnapshot(header, area, snapshot) {
    if (!(area instanceof Element) || !snapshot) return;
    area.scrollLeft = snapshot.horizontal;
    area.scrollTop = snapshot.vertical;
    if (header instanceof Element) header.scrollLeft = area.scrollLeft;
}

export function waitForNextPaint() {
    return new Promise(resolve => requestAnimationFrame(() => requestAnimationFrame(resolve)));
}

export function syncHorizontalScrollUi(header, area) {
    if (header instanceof Element && area instanceof Element) header.scrollLeft = area.scrollLeft;
}

function placeThumb(track, thumb, offset, visible, total, horizontal) {
    if (!(track instanceof Element) || !(thumb instanceof Element)) return;
    const length = horizontal ? track.clientWidth : track.clientHeight;
    const size = total > 0 ? Math.max(24, length * Math.min(1, visible / total)) : length;
    const position = total > visible ? (length - size) * offset / (total - visible) : 0;
    thumb.style[horizontal ? 'width' : 'height'] = `${size}px`;
    thumb.style.transform = horizontal ? `translateX(${position}px)` : `translateY(${position}px)`;
    track.style.visibility = total > visible ? 'visible' : 'hidden';
}

function dragThumb(track, thumb, area, horizontal, onStart, onEnd) {
    thumb.addEventListener('mousedown', e => {
        e.preventDefault();
        const start = horizontal ? e.clientX : e.clientY;
        const startOffset = horizontal ? area.scrollLeft : area.scrollTop;
        const ratio = horizontal ? area.scrollWidth / track.clientWidth : area.scrollHeight / track.clientHeight;
        const move = ev => {
            const delta = ((horizontal ? ev.clientX : ev.clientY) - start) * ratio;
            if (horizontal) area.scrollLeft = startOffset + delta; else area.scrollTop = startOffset + delta;
        };
        const up = () => {
            window.removeEventListener('mousemove', move);
            window.removeEventListener('mouseup', up);
            activeThumbDrag = null;
            onEnd?.();
        };
        activeThumbDrag = up;
        window.addEventListener('mousemove', move);
        window.addEventListener('mouseup', up);
        onStart?.();
    });
}

export function bindHorizontalScrollUi(header, area, track, thumb) {
    if (!(area instanceof Element) || area.__horizontalBound) return;
    area.__horizontalBound = true;
    const update = () => {
        if (header instanceof Element) header.scrollLeft = area.scrollLeft;
        placeThumb(track, thumb, area.scrollLeft, area.clientWidth, area.scrollWidth, true);
    };
    area.addEventListener('scroll', update);
    new ResizeObserver(update).observe(area);
    if (track instanceof Element && thumb instanceof Element) dragThumb(track, thumb, area, true);
    update();
}

export function bindVerticalScrollUi(area, track, thumb, dotNetRef, isHistoryList, windowStart = 0, windowCount = 0, totalCount = 0, rowSize = 0) {
    if (!(area instanceof Element)) return;
    const binding = verticalBindings.get(area) ?? {};
    Object.assign(binding, { dotNetRef, isHistoryList, windowStart, rowSize });
    if (verticalBindings.has(area)) return;
    verticalBindings.set(area, binding);

    let scrollTimer = null;
    const update = () => placeThumb(track, thumb, area.scrollTop, area.clientHeight, area.scrollHeight, false);
    const report = isScrolling => binding.dotNetRef.invokeMethodAsync(
        'OnListScrollRenderStateChanged', binding.isHistoryList, isScrolling, area.scrollTop, area.clientHeight);
    area.addEventListener('scroll', () => {
        update();
        if (scrollTimer === null) report(true);
        clearTimeout(scrollTimer);
        scrollTimer = setTimeout(() => { scrollTimer = null; report(false); }, 150);
    });
    area.addEventListener('wheel', e => {
        const atBottom = area.scrollTop + area.clientHeight >= area.scrollHeight - 1;
        const atTop = area.scrollTop <= 0;
        if ((e.deltaY > 0 && atBottom) || (e.deltaY < 0 && atTop)) {
            binding.dotNetRef.invokeMethodAsync('OnVerticalWindowEdgeWheel', binding.isHistoryList, e.deltaY > 0 ? 1 : -1);
        }
    }, { passive: true });
    new ResizeObserver(update).observe(area);

    const dragState = isDragging => {
        const index = binding.rowSize > 0 ? binding.windowStart + area.scrollTop / binding.rowSize : 0;
        binding.dotNetRef.invokeMethodAsync('OnVerticalThumbDragStateChanged', binding.isHistoryList, dragSessionId,
            isDragging, area.scrollTop, area.scrollHeight, area.clientHeight, index, 0, 0, 0);
    };
    if (track instanceof Element && thumb instanceof Element) dragThumb(track, thumb, area, false, () => { dragSessionId++; dragState(true); }, () => dragState(false));
    update();
}

export function stopVerticalDragFromNative() {
    activeThumbDrag?.();
}

export function bindSoundExportDragRows(area, dotNetRef) {
    if (!(area instanceof Element) || area.__exportDragBound) return;
    area.__exportDragBound = true;
    area.addEventListener('mousedown', e => {
        const row = e.target.closest('[data-sound-id]');
        if (!row || e.button !== 0) return;
        const startX = e.clientX, startY = e.clientY;
        const move = ev => {
            if (Math.hypot(ev.clientX - startX, ev.clientY - startY) < 6) return;
            up();
            dotNetRef.invokeMethodAsync('OnSoundExportDragStart', parseInt(row.dataset.soundId, 10));
        };
        const up = () => {
            window.removeEventListener('mousemove', move);
            window.removeEventListener('mouseup', up);
        };
        window.addEventListener('mousemove', move);
        window.addEventListener('mouseup', up);
    });
}
