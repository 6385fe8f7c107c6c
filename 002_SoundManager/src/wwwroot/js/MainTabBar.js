// The search box's input method (IME) composition and key handling, focus, and tag scrolling.
let bound = null;

export function bindSearchIme(input, dotNetRef) {
    destroySearchIme();
    if (!(input instanceof Element)) return;
    let composing = false;
    const handlers = {
        compositionstart: () => { composing = true; dotNetRef.invokeMethodAsync('OnSearchCompositionStarted'); },
        compositionend: () => { composing = false; dotNetRef.invokeMethodAsync('OnSearchCompositionEnded', input.value); },
        input: () => { if (!composing) dotNetRef.invokeMethodAsync('OnSearchNativeInput', input.value); },
        keydown: e => { if (!composing && !e.isComposing) dotNetRef.invokeMethodAsync('OnSearchNativeKeyDown', e.key, input.value); },
    };
    for (const [name, handler] of Object.entries(handlers)) input.addEventListener(name, handler);
    bound = { input, handlers };
}

export function destroySearchIme() {
    if (!bound) return;
    for (const [name, handler] of Object.entries(bound.handlers)) bound.input.removeEventListener(name, handler);
    bound = null;
}

export function focusElement(element) {
    if (element instanceof HTMLElement) element.focus();
}

export function scrollTags(element, deltaY) {
    if (element instanceof Element) element.scrollLeft += deltaY;
}
