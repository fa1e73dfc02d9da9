// Functions the components call through IJSRuntime.
window.scrollToBottom = (el) => { if (el) el.scrollTop = el.scrollHeight; };
window.scrollToTop = (el) => { if (el) el.scrollTop = 0; };
window.scrollToMesa = (id) => { const el = document.getElementById(id); if (el) el.scrollIntoView({ block: "center" }); };
window.blurActiveElement = () => { if (document.activeElement) document.activeElement.blur(); };
window.setInputValue = (el, value) => { if (el) el.value = value; };
window.setFocus = (el) => { if (el) el.focus(); };

// A tap opens the table's order; holding it for 600 ms opens its bill.
window.setupLongPress = (id, dotNetRef, mesa) => {
    const el = document.getElementById(id);
    if (!el) return;
    // Blazor reuses the element for another table when the room changes: the handlers read its current table.
    el.dataset.mesa = mesa;
    if (el.dataset.longPress) return;
    el.dataset.longPress = "1";
    let timer = null, largo = false;
    const empezar = () => { largo = false; timer = setTimeout(() => { largo = true; dotNetRef.invokeMethodAsync("IrATotalDesdeJS", +el.dataset.mesa); }, 600); };
    const soltar = () => { clearTimeout(timer); if (!largo) dotNetRef.invokeMethodAsync("IrAComandaDesdeJS", +el.dataset.mesa); };
    el.addEventListener("pointerdown", empezar);
    el.addEventListener("pointerup", soltar);
    el.addEventListener("pointerleave", () => clearTimeout(timer));
};
