// Added to every document: a primary-button press in the top strip (28 px, the height of the
// window buttons) that is not on a link, button or form field asks the window to start its move.
document.addEventListener("mousedown", (event) => {
  if (event.button !== 0 || event.clientY >= 28) return;
  if (event.target instanceof Element && event.target.closest("a, button, input, select, textarea, label, [contenteditable]")) return;
  window.chrome.webview.postMessage({ type: "velmelio-window", action: "drag" });
});
