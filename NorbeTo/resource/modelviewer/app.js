// The model viewer: shows the glTF/GLB, OBJ or FBX that WebModel3dViewer posts ("load"), exports it
// as GLB, captures it as PNG, and posts the toolbar's clicks back as "ui-action" messages.
import * as THREE from 'three';
import { OrbitControls } from 'three/addons/controls/OrbitControls.js';
import { GLTFLoader } from 'three/addons/loaders/GLTFLoader.js';
import { OBJLoader } from 'three/addons/loaders/OBJLoader.js';
import { FBXLoader } from 'three/addons/loaders/FBXLoader.js';
import { GLTFExporter } from 'three/addons/exporters/GLTFExporter.js';

const webview = window.chrome.webview;
const post = message => webview.postMessage(message);
const errorText = error => String(error?.message ?? error);
addEventListener('error', e => post({ type: 'js-error', message: e.message }));
addEventListener('unhandledrejection', e => post({ type: 'js-error', message: errorText(e.reason) }));

const defaultBackground = new THREE.Color(0x2b2b2b);
const renderer = new THREE.WebGLRenderer({ antialias: true });
renderer.setPixelRatio(devicePixelRatio);
document.body.prepend(renderer.domElement);

const scene = new THREE.Scene();
scene.background = defaultBackground;
scene.add(new THREE.HemisphereLight(0xffffff, 0x444444, 2));
const sun = new THREE.DirectionalLight(0xffffff, 2);
sun.position.set(5, 10, 7);
scene.add(sun);
const grid = new THREE.GridHelper(10, 20, 0x888888, 0x555555);
scene.add(grid);

const camera = new THREE.PerspectiveCamera(45, 1, 0.01, 1000);
camera.position.set(3, 2, 3);
const controls = new OrbitControls(camera, renderer.domElement);
controls.enableDamping = true;

function resize() {
    renderer.setSize(innerWidth, innerHeight);
    camera.aspect = innerWidth / innerHeight;
    camera.updateProjectionMatrix();
}
addEventListener('resize', resize);
resize();
renderer.setAnimationLoop(() => {
    controls.update();
    renderer.render(scene, camera);
});

const status = document.getElementById('status');
function showStatus(visible, text) {
    status.textContent = text ?? '';
    status.hidden = !visible || !text;
}

// ---- model ----
let model = null;
let latestRequestId = 0;

function frame(object) {
    const box = new THREE.Box3().setFromObject(object);
    const size = box.getSize(new THREE.Vector3()).length() || 1;
    const center = box.getCenter(new THREE.Vector3());
    controls.target.copy(center);
    camera.position.copy(center).add(new THREE.Vector3(0.6, 0.4, 0.7).multiplyScalar(size));
    camera.near = size / 100;
    camera.far = size * 100;
    camera.updateProjectionMatrix();
    grid.scale.setScalar(size / 5);
    grid.position.set(center.x, box.min.y, center.z);
}

function disposeModel() {
    if (!model) return;
    scene.remove(model);
    model.traverse(node => {
        node.geometry?.dispose();
        [node.material].flat().forEach(material => material?.dispose());
    });
    model = null;
}

async function load(url, requestId) {
    latestRequestId = requestId;
    try {
        // The control hosts each file under its own extension; anything else is read as glTF.
        const extension = new URL(url).pathname.split('.').pop().toLowerCase();
        const loaded = extension === 'obj' ? await new OBJLoader().loadAsync(url)
            : extension === 'fbx' ? await new FBXLoader().loadAsync(url)
            : (await new GLTFLoader().loadAsync(url)).scene;
        // A newer load was posted meanwhile: it decides what is shown.
        if (requestId !== latestRequestId) return;
        disposeModel();
        model = loaded;
        scene.add(model);
        frame(model);
        post({ type: 'model-loaded', requestId });
    } catch (error) {
        if (requestId === latestRequestId)
            post({ type: 'model-error', requestId, message: errorText(error) });
    } finally {
        if (requestId === latestRequestId) showStatus(false);
    }
}

async function exportModel(format) {
    try {
        if (format !== 'glb') throw new Error(`Unsupported export format: ${format}`);
        if (!model) throw new Error('No model is loaded.');
        const glb = await new GLTFExporter().parseAsync(model, { binary: true });
        // Bare base64, no data-URL prefix.
        const bytes = new Uint8Array(glb);
        let binary = '';
        for (let i = 0; i < bytes.length; i += 0x8000)
            binary += String.fromCharCode(...bytes.subarray(i, i + 0x8000));
        post({ type: 'export-result', base64: btoa(binary) });
    } catch (error) {
        post({ type: 'export-error', message: errorText(error) });
    }
}

// Renders one frame at width x height, on white and without the grid when asked, and restores the view.
function capture({ width, height, whiteBackground, hideGrid }) {
    const background = scene.background;
    const gridVisible = grid.visible;
    try {
        if (whiteBackground) scene.background = new THREE.Color(0xffffff);
        if (hideGrid) grid.visible = false;
        renderer.setPixelRatio(1);
        renderer.setSize(width, height, false);
        camera.aspect = width / height;
        camera.updateProjectionMatrix();
        renderer.render(scene, camera);
        post({ type: 'capture-result', dataUrl: renderer.domElement.toDataURL('image/png') });
    } catch (error) {
        post({ type: 'capture-error', message: errorText(error) });
    } finally {
        scene.background = background;
        grid.visible = gridVisible;
        renderer.setPixelRatio(devicePixelRatio);
        resize();
    }
}

function setBackground(dataUrl) {
    new THREE.TextureLoader().load(dataUrl, texture => {
        texture.colorSpace = THREE.SRGBColorSpace;
        scene.background = texture;
    });
}

function clearBackground() {
    if (scene.background?.isTexture) scene.background.dispose();
    scene.background = defaultBackground;
}

// ---- send-to targets ----
function showTargets(targets) {
    const holder = document.getElementById('targets');
    holder.replaceChildren(...targets.map(target => {
        const button = document.createElement('button');
        const icon = document.createElement('img');
        icon.src = target.iconUri;
        icon.alt = '';
        button.append(icon, target.displayName);
        button.title = `${target.displayName}: ${target.isRunning ? 'running' : 'not running'}, plug-in ${target.isReady ? 'ready' : 'not ready'}`;
        button.disabled = !target.canSend;
        button.onclick = () => post({ type: 'ui-action', action: 'send-model', targetId: target.id });
        return button;
    }));
}

document.getElementById('toolbar').addEventListener('click', e => {
    const action = e.target.closest('button[data-action]')?.dataset.action;
    if (action) post({ type: 'ui-action', action });
});
// The targets' running state changes while the page is open: ask again when the pointer comes to the toolbar.
document.getElementById('toolbar').addEventListener('pointerenter', () => post({ type: 'model-bridge-status-request' }));

webview.addEventListener('message', e => {
    const message = e.data;
    switch (message?.type) {
        case 'load': load(message.url, message.requestId); break;
        case 'export-model': exportModel(message.format); break;
        case 'capture': capture(message); break;
        case 'set-background': setBackground(message.dataUrl); break;
        case 'clear-background': clearBackground(); break;
        case 'status': showStatus(message.visible, message.text); break;
        case 'debug': console.log('[viewer]', message.message); break;
        case 'model-bridge-targets': showTargets(message.targets ?? []); break;
    }
});

post({ type: 'viewer-ready' });
post({ type: 'model-bridge-status-request' });
