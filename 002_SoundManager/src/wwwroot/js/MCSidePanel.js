// The player's side panel: pitch and speed inputs that change by dragging sideways, and the
// volume bar. Dragging previews the value, releasing commits it, a double click resets it.
let controls = null;

function bindDraggableNumber(group, input, dotNetRef, preview, commit, reset) {
    if (!(group instanceof Element) || !(input instanceof Element)) return;
    const min = parseFloat(input.min), max = parseFloat(input.max);
    group.addEventListener('mousedown', e => {
        if (e.target === input && document.activeElement === input) return;
        const startX = e.clientX, startValue = parseFloat(input.value) || 0;
        const perPixel = (max - min) / 200;
        let value = startValue;
        const move = ev => {
            value = Math.min(max, Math.max(min, startValue + (ev.clientX - startX) * perPixel));
            input.value = value.toFixed(2);
            dotNetRef.invokeMethodAsync(preview, value);
        };
        const up = () => {
            window.removeEventListener('mousemove', move);
            window.removeEventListener('mouseup', up);
            if (value !== startValue) dotNetRef.invokeMethodAsync(commit, value);
        };
        window.addEventListener('mousemove', move);
        window.addEventListener('mouseup', up);
    });
    group.addEventListener('dblclick', () => dotNetRef.invokeMethodAsync(reset));
}

function showVolume(ratio) {
    if (!controls) return;
    const percent = Math.round(Math.min(1, Math.max(0, ratio)) * 100);
    if (controls.volumeFill) controls.volumeFill.style.width = `${percent}%`;
    if (controls.volumeText) controls.volumeText.textContent = `${percent}`;
}

export function initSidePanelControls(pitchGroup, pitchInput, speedGroup, speedInput, volumeGroup, volumeBar, volumeFill,
    volumeLabel, volumeText, dotNetRef, pitch, speed, volumeRatio) {
    controls = { pitchInput, speedInput, volumeFill, volumeText };
    bindDraggableNumber(pitchGroup, pitchInput, dotNetRef, 'OnPitchPreviewFromJs', 'OnPitchCommitFromJs', 'OnPitchResetFromJs');
    bindDraggableNumber(speedGroup, speedInput, dotNetRef, 'OnSpeedPreviewFromJs', 'OnSpeedCommitFromJs', 'OnSpeedResetFromJs');
    setPitchValue(pitch);
    setSpeedValue(speed);
    showVolume(volumeRatio);
    if (!(volumeBar instanceof Element)) return;
    const ratioAt = e => {
        const rect = volumeBar.getBoundingClientRect();
        return Math.min(1, Math.max(0, (e.clientX - rect.left) / rect.width));
    };
    volumeBar.addEventListener('mousedown', e => {
        let ratio = ratioAt(e);
        showVolume(ratio);
        dotNetRef.invokeMethodAsync('OnVolumePreviewFromJs', ratio);
        const move = ev => { ratio = ratioAt(ev); showVolume(ratio); dotNetRef.invokeMethodAsync('OnVolumePreviewFromJs', ratio); };
        const up = () => {
            window.removeEventListener('mousemove', move);
            window.removeEventListener('mouseup', up);
            dotNetRef.invokeMethodAsync('OnVolumeCommitFromJs', ratio);
        };
        window.addEventListener('mousemove', move);
        window.addEventListener('mouseup', up);
    });
    (volumeGroup instanceof Element ? volumeGroup : volumeBar).addEventListener('dblclick', () => dotNetRef.invokeMethodAsync('OnVolumeResetFromJs'));
}

export function setPitchValue(value) {
    if (controls?.pitchInput) controls.pitchInput.value = Number(value).toFixed(2);
}

export function setSpeedValue(value) {
    if (controls?.speedInput) controls.speedInput.value = Number(value).toFixed(2);
}

export function setVolumePercent(ratio) {
    showVolume(ratio);
}
