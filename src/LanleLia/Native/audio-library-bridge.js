((documentKey,ticket,account)=>{const pending=new Map();let next=0,state=null;
const publish=value=>{state=value;window.dispatchEvent(new CustomEvent('seldavan-audio-library-state',{detail:value}));};
const revoke=()=>{ticket=null;pending.forEach(p=>p.reject(Error('audio_library_revoked')));pending.clear();};
chrome.webview.addEventListener('message',e=>{const m=e.data;if(!m||m.documentKey!==documentKey)return;if(m.type==='audio-library-grant'){ticket=m.ticket;return;}if(m.ticket!==ticket)return;
if(m.type==='audio-library-revoke')revoke();else if(m.type==='audio-library-state')publish(m.state);else if(m.type==='audio-library-reply'){publish(m.state);const p=pending.get(m.id);if(p){pending.delete(m.id);p.resolve(m.state);}}});
const life=hidden=>{if(hidden&&ticket){chrome.webview.postMessage({type:'audio-library-life',documentKey,ticket,action:'invalidate'});revoke();}else if(!hidden&&!ticket)chrome.webview.postMessage({type:'audio-library-life',documentKey,ticket:'',action:'restore'});};
document.addEventListener('visibilitychange',()=>life(document.hidden));window.addEventListener('pagehide',()=>life(true));window.addEventListener('pageshow',e=>{if(e.persisted)life(false);});
const command=action=>new Promise((resolve,reject)=>{if(!ticket)return reject(Error('audio_library_revoked'));const id=String(++next);pending.set(id,{resolve,reject});chrome.webview.postMessage({type:'audio-library-command',documentKey,ticket,id,action});});
window.SeldaVanAudioLibrary=Object.freeze({account,state:()=>state,status:()=>command('status'),start:()=>command('start'),resume:()=>command('resume'),pause:()=>command('pause'),cancel:()=>command('cancel'),dismissPrompt:()=>command('dismissPrompt')});window.dispatchEvent(new Event('seldavan-audio-library-ready'));})
