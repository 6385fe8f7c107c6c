// The audio-term manager: click a term, then the term whose place it should take.
let bound = null;

export function bindTermClickSwap(grid, dotNetRef) {
    destroyTermClickSwap();
    if (!(grid instanceof Element)) return;
    let selected = null;
    const hint = grid.parentElement?.querySelector('.termSwapHint');
    const setHint = selecting => { if (hint) hint.textContent = selecting ? hint.dataset.selectedText : hint.dataset.idleText; };
    const click = e => {
        const card = e.target.closest('[data-term-id]');
        if (!card || !grid.contains(card)) return;
        if (!selected) {
            selected = card;
            card.classList.add('termCard--selected');
            setHint(true);
            return;
        }
        const source = parseInt(selected.dataset.termId, 10), target = parseInt(card.dataset.termId, 10);
        selected.classList.remove('termCard--selected');
        selected = null;
        setHint(false);
        if (source !== target) dotNetRef.invokeMethodAsync('OnTermMoveRequested', source, target);
    };
    grid.addEventListener('click', click);
    bound = { grid, click };
}

export function destroyTermClickSwap() {
    if (!bound) return;
    bound.grid.removeEventListener('click', bound.click);
    bound = null;
}
