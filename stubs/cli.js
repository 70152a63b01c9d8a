// Stand-in for the Drariren agent (app/dist/drariren-agent/cli.js in the install folder), written
// from what the desktop controller asks of it; it reaches no network. A tester steers it with
// files in the install folder:
//   agent-control.txt  online (also when missing), offline, or "exit N": read by `remote` every 300 ms
//   update-feed.json   {"version":"X.Y.Z","releaseNotes":"…"}: the newest version on offer
//   update-state.json  {"installed","pending","autoApply"}: kept by `update` (installed starts at 1.0.0)
const fs=require('fs'),path=require('path'),readline=require('readline'),{spawn}=require('child_process');
const root=path.resolve(__dirname,'..','..','..'),file=name=>path.join(root,name);
const read=(name,fallback)=>{try{return JSON.parse(fs.readFileSync(file(name),'utf8'));}catch{return fallback;}};
const fail=message=>{console.error(message);process.exit(2);};
const newer=(a,b)=>{const x=a.split('.').map(Number),y=b.split('.').map(Number);for(let i=0;i<3;i++)if(x[i]!==y[i])return x[i]>y[i];return false;};
const [command,action,option]=process.argv.slice(2);

// remote --no-open: waits for DRARIREN_START when gated, starts a worker child of its own, reports
// its state as it changes and runs until it is ended (or told to exit).
function remote(){
 const run=()=>{
  const worker=spawn(process.execPath,['-e','setInterval(()=>{},1000)'],{stdio:'ignore'});
  console.log(`agent ${process.pid} started, worker ${worker.pid}`);
  console.error('agent: no session yet');
  let last='';
  setInterval(()=>{
   let control='online';try{control=fs.readFileSync(file('agent-control.txt'),'utf8').trim()||'online';}catch{}
   const exit=/^exit (\d+)$/.exec(control);
   if(exit){worker.kill();process.exit(Number(exit[1]));}
   if(control!==last&&process.env.DRARIREN_DESKTOP_STATUS==='1')console.log('DRARIREN_DESKTOP_STATE '+(control==='offline'?'offline':'online'));
   last=control;
  },300);
 };
 if(process.env.DRARIREN_DESKTOP_START_GATE!=='1')return run();
 const input=readline.createInterface({input:process.stdin});
 input.on('line',line=>{if(line==='DRARIREN_START'){input.close();run();}});
}

function update(){
 const state=Object.assign({installed:'1.0.0',pending:null,seen:false,autoApply:false},read('update-state.json',{}));
 const save=()=>fs.writeFileSync(file('update-state.json'),JSON.stringify(state));
 const feed=read('update-feed.json',null),offered=feed&&newer(feed.version,state.installed);
 const print=value=>console.log(JSON.stringify(value));
 if(action==='check')print(offered?{kind:'available',version:feed.version,releaseNotes:feed.releaseNotes||''}:{kind:'up_to_date'});
 else if(action==='now'&&option==='--json'){if(!offered)fail('no newer version to install');state.pending=feed.version;state.seen=false;save();print({kind:'scheduled'});}
 else if(action==='status'&&option==='--json'){
  // A pending version is reported once as pending, then installed on the next call.
  if(state.pending){if(state.seen){state.installed=state.pending;state.pending=null;}else state.seen=true;save();}
  print({installed:state.installed,pending:!!state.pending,autoApply:state.autoApply});
 }
 else if(action==='auto'&&(option==='on'||option==='off')){state.autoApply=option==='on';save();}
 else fail('unknown update command: '+process.argv.slice(3).join(' '));
}

if(command==='remote'&&action==='--no-open')remote();
else if(command==='update')update();
else fail('unknown command: '+process.argv.slice(2).join(' '));
