// The splat viewer: shows the .spz that WebSplatViewer posts ("load"), captures it
// as PNG, and offers the share link the control hands over.
import * as GaussianSplats3D from './node_modules/@mkkellogg/gaussian-splats-3d/build/gaussian-splats-3d.module.js';

const webview = window.chrome.webview;
const post = message => webview.postMessage(message);
const errorText = error => String(error?.message ?? error);
addEventListener('error', e => post({ type: 'js-error', message: e.message }));
addEventListener('unhandledrejection', e => post({ type: 'js-error', message: errorText(e.reason) }));

let viewer = null;
let loads = Promise.resolve();

// Each load replaces the viewer; loads run one after another.
async function load(url, requestId) {
    try {
        await viewer?.dispose();
        // Without cross-origin isolation the page has no SharedArrayBuffer for the sort worker.
        viewer = new GaussianSplats3D.Viewer({ sharedMemoryForWorkers: false, gpuAcceleratedSort: false });
        // The library's promise drops then()'s rejection handler; its catch() hands a failure on.
        await new Promise((resolve, reject) => viewer.addSplatScene(url, {
            onProgress: (percent, label) => post({ type: 'status', message: `Loading ${label ?? ''}` }),
        }).then(resolve).catch(reject));
        viewer.start();
        post({ type: 'splat-loaded', requestId });
    } catch (error) {
        post({ type: 'splat-error', requestId, message: errorText(error) });
    }
}

// Renders one frame and scales it to width x height (the control keeps the viewport's aspect).
function capture({ width, height }) {
    try {
        if (!viewer?.renderer) throw new Error('No splat is loaded.');
        viewer.render();
        const canvas = Object.assign(document.createElement('canvas'), { width, height });
        const context = canvas.getContext('2d');
        context.fillStyle = getComputedStyle(document.body).backgroundColor;
        context.fillRect(0, 0, width, height);
        context.drawImage(viewer.renderer.domElement, 0, 0, width, height);
        post({ type: 'capture-result', dataUrl: canvas.toDataURL('image/png') });
    } catch (error) {
        post({ type: 'capture-error', message: errorText(error) });
    }
}

const shareButton = document.getElementById('share');
function setShareUrl(url) {
    shareButton.hidden = !url;
    shareButton.onclick = () => navigator.clipboard.writeText(url);
}
setShareUrl(new URLSearchParams(location.search).get('shareUrl') ?? '');

document.querySelector('[data-action="capture"]').onclick = () => post({ type: 'ui-action', action: 'capture' });

webview.addEventListener('message', e => {
    const message = e.data;
    switch (message?.type) {
        case 'load': loads = loads.then(() => load(message.url, message.requestId)); break;
        case 'capture': capture(message); break;
        case 'set-share-url': setShareUrl(message.shareUrl); break;
    }
});

post({ type: 'viewer-ready' });
