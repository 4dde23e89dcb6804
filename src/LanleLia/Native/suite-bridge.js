(()=>{if(window.top!==window)return;const pending=new Map();let next=0;
chrome.webview.addEventListener('message',e=>{const p=e.data&&pending.get(e.data.id);if(!p)return;pending.delete(e.data.id);e.data.error?p.reject(Error(e.data.error)):p.resolve(e.data.value);});
const send=(type,fields)=>new Promise((resolve,reject)=>{const id='suite-'+(++next);pending.set(id,{resolve,reject});chrome.webview.postMessage({...fields,id,type});});
const saveFile=async(blob,name,outputAuthorization)=>{const prepared=await send('prepare',{name});if(!prepared.Success)return prepared;const ticket=prepared.Ticket;
try{await send('begin',{ticket,size:blob.size});for(let at=0;at<blob.size;at+=262144){const bytes=new Uint8Array(await blob.slice(at,at+262144).arrayBuffer());let text='';for(let i=0;i<bytes.length;i+=8192)text+=String.fromCharCode(...bytes.subarray(i,i+8192));await send('chunk',{ticket,data:btoa(text)});}
return await send('finish',{ticket,outputAuthorization});}catch(error){send('discard',{ticket}).catch(()=>{});throw error;}};
window.SelbeToHost=Object.freeze({platform:'windows',requestClose:()=>send('workspace-close'),outputState:(tool,demo)=>send('state',{tool,demo}),saveFile,print:(outputAuthorization,paperWidth,paperHeight)=>send('print',{outputAuthorization,paperWidth,paperHeight}),checkForUpdates:()=>send('app-update-check')});window.dispatchEvent(new Event('seldavan-native-host-ready'));
window.SeldaVanExternalAuth=Object.freeze({clientId:'suite-windows',open:url=>send('external-auth',{url})});window.dispatchEvent(new Event('seldavan-external-auth-ready'));})();
