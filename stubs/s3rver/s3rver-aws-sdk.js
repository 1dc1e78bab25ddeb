// Stand-in: starts the npm package s3rver (a local S3 server) with the two things the AWS SDK for
// .NET sends that s3rver 3.x does not take: bodies in aws-chunked encoding (chunk signatures and
// trailing checksums) and "GET /bucket?acl", which AmazonS3Util.DoesS3BucketExistV2Async calls.
//
// usage: node s3rver-aws-sdk.js --port <port> --directory <folder> [--address 127.0.0.1] [--bucket <name>]...
'use strict';

const path = require('path');
const { Transform } = require('stream');
const { execSync } = require('child_process');

const root = execSync('npm root -g').toString().trim();
const S3rver = require(path.join(root, 's3rver'));
const S3Error = require(path.join(root, 's3rver', 'lib', 'models', 'error'));

const args = process.argv.slice(2);
const option = name => { const i = args.indexOf('--' + name); return i < 0 ? undefined : args[i + 1]; };
const buckets = args.filter((a, i) => args[i - 1] === '--bucket');

// Turns "<hex size>[;chunk-signature=...]\r\n<data>\r\n ... 0;...\r\n<trailers>\r\n" back into <data>...
class ChunkDecoder extends Transform {
  constructor() { super(); this.buffer = Buffer.alloc(0); this.left = -1; this.done = false; }
  _transform(chunk, encoding, callback) {
    this.buffer = Buffer.concat([this.buffer, chunk]);
    while (!this.done) {
      if (this.left < 0) {
        const eol = this.buffer.indexOf('\r\n');
        if (eol < 0) break;
        this.left = parseInt(this.buffer.slice(0, eol).toString().split(';')[0], 16);
        this.buffer = this.buffer.slice(eol + 2);
        if (this.left === 0) { this.done = true; break; }
      }
      if (this.buffer.length < this.left + 2) break;
      this.push(this.buffer.slice(0, this.left));
      this.buffer = this.buffer.slice(this.left + 2);
      this.left = -1;
    }
    callback();
  }
}

const server = new S3rver({
  address: option('address') || '127.0.0.1',
  port: Number(option('port') || 4568),
  directory: option('directory'),
  silent: true,
  configureBuckets: buckets.map(name => ({ name })),
});

server.middleware.unshift(async (ctx, next) => {
  const sha = ctx.get('x-amz-content-sha256');
  if (sha.startsWith('STREAMING-') || ctx.get('content-encoding').includes('aws-chunked')) {
    const decoded = ctx.req.pipe(new ChunkDecoder());
    decoded.headers = ctx.req.headers;
    ctx.req = decoded;
  }

  const parts = ctx.path.split('/').filter(x => x);
  if (ctx.method === 'GET' && parts.length === 1 && 'acl' in ctx.query) {
    if (!(await server.store.getBucket(parts[0]))) {
      throw new S3Error('NoSuchBucket', 'The specified bucket does not exist', { BucketName: parts[0] });
    }
    ctx.type = 'application/xml';
    ctx.body = '<?xml version="1.0" encoding="UTF-8"?>\n<AccessControlPolicy><Owner><ID>s3rver</ID></Owner>' +
      '<AccessControlList><Grant><Grantee xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:type="CanonicalUser">' +
      '<ID>s3rver</ID></Grantee><Permission>FULL_CONTROL</Permission></Grant></AccessControlList></AccessControlPolicy>';
    return;
  }
  await next();
});

server.run((err, { address, port } = {}) => {
  if (err) { console.error(err); process.exit(1); }
  console.log(`S3 store listening on ${address}:${port}`);
});
