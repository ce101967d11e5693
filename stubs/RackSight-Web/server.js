// Stand-in for the RackSight web server, which is not to be had here: a plain Node http server on
// the HOST and PORT that the installed launcher sets, so that the payload holds what it starts.
const fs = require('fs');
const http = require('http');

const dataDir = process.env.RACKSIGHT_DATA_DIR;
// The installer makes the data folder, but a launcher may point at one that was removed since.
fs.mkdirSync(dataDir, { recursive: true });
http
  .createServer((request, response) => response.end(`RackSight is running; data folder: ${dataDir}\n`))
  .listen(Number(process.env.PORT), process.env.HOST);
